using System.Windows.Media;

namespace Secretariat.WPF
{
    public static class ColorExtensions
    {
        /// <summary>
        /// Reads "RRGGBB" or "AARRGGBB", with or without a leading '#'.
        /// </summary>
        public static Color GetColorFromHexString(this string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex.StartsWith("#") ? hex : "#" + hex);
        }
    }
}
