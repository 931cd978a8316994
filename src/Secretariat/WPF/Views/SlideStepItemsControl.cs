/*
 * Items control whose generated item containers are always new SlideStepItem instances.
 */
using System.Windows.Controls;

namespace Secretariat.WPF.Views
{
    public class SlideStepItemsControl : ItemsControl
    {
        protected override System.Windows.DependencyObject GetContainerForItemOverride()
        {
            return new SlideStepItem();
        }
    }
}
