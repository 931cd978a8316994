using System;
using System.Globalization;
using System.Windows.Data;

namespace Secretariat.WPF.Views
{
    /// <summary>
    /// Splits a date cell into lines: parameter 1 the month, 2 the day, 3 the year. Text that is
    /// not a date is shown on line 2 only.
    /// </summary>
    public class ExamDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var line = System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture);
            if (!DateTime.TryParse(value as string, culture, DateTimeStyles.None, out var date))
            {
                return line == 2 ? value : null;
            }
            switch (line)
            {
                case 1:
                    return date.ToString("MMM", culture);
                case 2:
                    return date.ToString("%d", culture);
                default:
                    return date.ToString("yyyy", culture);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
