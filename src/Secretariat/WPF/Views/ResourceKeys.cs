/*
 * Every helper takes a FrameworkElement because TryFindResource searches from that element's
 * resources upward to the application's. The two key constants name what a resource dictionary
 * must define to replace the fallbacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Secretariat.Core;
using Secretariat.WPF.Views.Icons;

namespace Secretariat.WPF.Views
{
    /// <summary>
    /// Looks up shared brushes and templates by key from the element's resources, with a plain
    /// fallback when no theme supplies them.
    /// </summary>
    public static class ResourceKeys
    {
        public const string BrightThemeBrush = "BrightThemeBrush";
        public const string ModernButtonTemplate = "ModernButtonTemplate";

        public static Brush GetBrightThemeBrush(FrameworkElement element)
        {
            // Anything under the key that is not a Brush also yields DodgerBlue.
            return element.TryFindResource(BrightThemeBrush) as Brush ?? Brushes.DodgerBlue;
        }

        public static ControlTemplate GetModernButtonStyle(FrameworkElement element)
        {
            if (element.TryFindResource(ModernButtonTemplate) is ControlTemplate template)
            {
                return template;
            }
            // The fallback only draws background, padding and content: no border and no hover,
            // pressed or focus visuals.
            var border = new FrameworkElementFactory(typeof(Border));
            // Template bindings carry the button's own Background and Padding into the border.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            // When the key is missing, a new template is built on each call.
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }

        public static MenuItem CreateMenuItem(FrameworkElement element, string header, AppIcon icon, ICommand command)
        {
            return new MenuItem
            {
                Header = header,
                Icon = new AppIconView { Icon = icon, Height = 22, Foreground = element.TryFindResource(BrightThemeBrush) as Brush ?? Brushes.DimGray },
                Command = command
            };
        }
    }
}
