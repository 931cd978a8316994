/*
 * A content control that builds its own template in code: a grid filling the control, painted with
 * the control's Background, holding a centred white box with 16 padding that presents the content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Secretariat.WPF.Views
{
    public class LightboxView : ContentControl
    {
        public LightboxView()
        {
            // Alpha 0x80 is about half opacity, so what lies beneath stays dimly visible.
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            var box = new FrameworkElementFactory(typeof(Border));
            box.SetValue(Border.BackgroundProperty, Brushes.White);
            box.SetValue(Border.PaddingProperty, new Thickness(16));
            box.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            box.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var dim = new FrameworkElementFactory(typeof(Grid));
            // Through the template binding, a Background set on the control replaces this dimming.
            dim.SetValue(Panel.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            dim.AppendChild(box);
            Template = new ControlTemplate(typeof(LightboxView)) { VisualTree = dim };
        }
    }
}
