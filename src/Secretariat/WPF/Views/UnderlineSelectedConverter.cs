/*
 * Turns a bound value into text decorations. It gives an underline offset by 2 when the value is
 * true or is a string equal to the converter parameter, and an empty collection otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Secretariat.WPF.Views
{
    class UnderlineSelectedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                if (value is bool b)
                {
                    if (b)
                    {
                        return new TextDecorationCollection(new[] {new TextDecoration() {PenOffset = 2d, Location = TextDecorationLocation.Underline}});
                    }
                }
                else if (value is string s)
                {
                    // Strings are matched against the parameter, e.g. value "Name" with parameter
                    // "Name" is underlined, "Age" is not.
                    if (parameter is string p && s == p)
                    {
                        return new TextDecorationCollection(new[] {new TextDecoration() {PenOffset = 2d, Location = TextDecorationLocation.Underline}});
                    }
                }
            }

            return new TextDecorationCollection();
        }

        /// <summary>
        /// Only one-way conversion is supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
