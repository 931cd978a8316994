/*
 * A control whose Icon dependency property, defaulting to AppIcon.None, says which icon to show;
 * this class defines no template of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Secretariat.Core;

namespace Secretariat.WPF.Views.Icons
{
    public class AppIconView : Control
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon", typeof(AppIcon), typeof(AppIconView), new PropertyMetadata(AppIcon.None));

        public AppIcon Icon
        {
            get => (AppIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }
    }
}
