/*
 * Shows the target only when the bound value is null, an empty string or false; any other value,
 * including true and any non-bool object, collapses it.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ELBELIA.Alta.Views.Converters
{
	public class InverseNullToVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is null)
				return Visibility.Visible;

			if (value is string s)
				return string.IsNullOrEmpty(s) ? Visibility.Visible : Visibility.Collapsed;

			return (value is bool && !(bool)value) ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
