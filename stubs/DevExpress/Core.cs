// Stand-in for the DevExpress WPF theme support (DevExpress.Xpf.Core): themes are only recorded, nothing is restyled.
using System.Windows;

namespace DevExpress.Xpf.Core
{
    public class Theme
    {
        public static readonly Theme Office2016White = new Theme("Office2016White");

        public Theme(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class ThemeManager
    {
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.RegisterAttached(
            "Theme", typeof(Theme), typeof(ThemeManager), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetTheme(DependencyObject element, Theme theme)
        {
            element.SetValue(ThemeProperty, theme);
        }
    }

    public static class ApplicationThemeHelper
    {
        /// <summary>
        /// Only stores the name in this stub; in DevExpress, setting it applies that theme across
        /// the application.
        /// </summary>
        public static string ApplicationThemeName { get; set; }
    }
}
