/*
 * Gives the display label for each trait data type filter in WPF bindings. Values that are not
 * filters fall back to ToString, null returns null, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    public class DisplayDataTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is NewTraitViewModel.TraitDataTypeFilters filters)
            {
                switch (filters)
                {
                    case NewTraitViewModel.TraitDataTypeFilters.All:
                        return "All";

                    case NewTraitViewModel.TraitDataTypeFilters.Text: 
                        return "Text";

                    case NewTraitViewModel.TraitDataTypeFilters.Numeric: 
                        return "Numeric";

                    case NewTraitViewModel.TraitDataTypeFilters.Date: 
                        return "Date";

                    case NewTraitViewModel.TraitDataTypeFilters.Advanced: 
                        return "Advanced";

                    case NewTraitViewModel.TraitDataTypeFilters.Standard: 
                        return "Standard";
                }
            }

            // This also covers filter values outside the listed cases, so an undefined member cast
            // from 7 shows as "7".
            return value?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
           // Only one-way bindings can use this converter, because writing a value back throws.
           throw new NotSupportedException();
        }
    }
}
