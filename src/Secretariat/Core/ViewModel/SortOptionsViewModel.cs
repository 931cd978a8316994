/*
 * Stores the message it was shown with and exposes a lazily created command that hides that
 * message. Before OnLoad runs, the command does nothing.
 */
using GalaSoft.MvvmLight.Command;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using Secretariat.Shared.Model;

namespace Secretariat.Core.ViewModel
{
    public class SortOptionsViewModel : ScreenViewModel<SortOptionsMessage>
    {
        private RelayCommand _hideCommand;
        
        public override void OnLoad(SortOptionsMessage message)
        {
            Message = message;
        }

        public SortOptionsMessage Message { get; private set; }

        public RelayCommand HideCommand => _hideCommand ?? (_hideCommand = new RelayCommand(Hide));

        private void Hide()
        {
            Message?.Hide();
        }
    }
}
