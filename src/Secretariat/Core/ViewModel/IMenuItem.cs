/*
 * Bindable menu entry with a selection command, icon, color and text; its selected state and
 * description can be set.
 */
namespace Secretariat.Core.ViewModel
{
    using System.Windows.Input;

    public interface IMenuItem
    {
        ICommand SelectedCommand { get; }

        AppIcon Icon { get; }

        string Color { get; }

        string Text { get; }

        bool IsSelected { get; set; }

        string Description { get; set; }
    }
}
