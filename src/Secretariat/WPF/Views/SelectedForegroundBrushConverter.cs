/*
 * A one-way converter that picks a foreground brush from a boolean; the selected brush is fixed
 * when the converter is constructed.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Secretariat.WPF.Views
{
    /// <summary>
    /// True gives the selected brush, anything else the plain foreground.
    /// </summary>
    public class SelectedForegroundBrushConverter : IValueConverter
    {
        private readonly Brush _selectedBrush;

        public SelectedForegroundBrushConverter(Brush selectedBrush)
        {
            // A null brush here makes true convert to null.
            _selectedBrush = selectedBrush;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, false and non-bool values all give DimGray; a string "true" gives DimGray too.
            return value is bool b && b ? _selectedBrush : Brushes.DimGray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back throws, so bindings using this converter must be one-way.
            throw new NotSupportedException();
        }
    }
}
