/*
 * Backs the progress dialog view: OnLoad attaches it to a ProgressMessage, mirrors that message's
 * Status and Progress as bindable properties, and forwards CanExecuteChanged from the message's
 * cancel command to its own CancelCommand. Cancelling, whether by command or by back navigation,
 * marks the message cancelled, hides it, then runs the message's cancel command. Cleanup detaches
 * the handlers from the current message and runs before a new one is attached.
 */
using System.ComponentModel;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;

namespace Mvvm.Core.ViewModel
{
    public class ProgressViewModel : ScreenViewModel<ProgressMessage>
    {
        private readonly ILog _logger;

        public ProgressViewModel(ILog logger)
        {
            _logger = logger;
        }

        private RelayCommand _cancelCommand;
        private ProgressMessage _message;

        public string Status
        {
            get
            {
                return Message == null ? null : Message.Status;
            }
        }

        public int Progress
        {
            get
            {
                if(Message == null)
                {
                    return 0;
                }
                return Message.Progress;
            }
        }

        public ICommand CancelCommand
        {
            // Created on first read; its CanExecute follows the message's cancel command through
            // CanCancel.
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel, CanCancel)); }
        }

        public ProgressMessage Message
        {
            get { return _message; }
            private set
            {
                Set(ref _message, value);
            }
        }

        public override void OnNavigateBack(BackNavigationArgs args)
        {
            base.OnNavigateBack(args);

            if (Message == null)
            {
                return;
            }

            // If no cancellation command, back is captured/handled.
            if(Message.AllowsCancellation == false || Message.CancelCommand.CanExecute(null) == false)
            {
                // Back stays handled when cancelling is not possible now; when cancel can run,
                // Handled is left as the base set it.
                args.Handled = true;
            }

            if (Message.CancelCommand != null)
            {
                // Runs this view model's wrapper around Cancel, so the message is hidden and
                // marked cancelled before its own command runs.
                CancelCommand.Execute(null);    
            }            
        }

        public override void OnLoad(ProgressMessage message)
        {
            // Unsubscribes from any earlier message, so a reused view model does not react to two
            // messages.
            Cleanup();
            Message = message;
            Message.StatusChanged += WhenStatusChanged;
            Message.ProgressChanged += WhenProgressChanged;
            if (Message.CancelCommand != null)
            {
                Message.CancelCommand.CanExecuteChanged += WhenCancellationExecutionChanges;
            }
            
            // Lets bindings refresh all three values for the new message.
            RaisePropertyChanged(() => Status);
            RaisePropertyChanged(() => Progress);
            RaisePropertyChanged(() => CancelCommand);
        }

        private void WhenCancellationExecutionChanges(object sender, System.EventArgs e)
        {
            // The relay command exists only after CancelCommand has been read; before that there
            // is nothing to notify.
            if (_cancelCommand != null)
            {
                _cancelCommand.RaiseCanExecuteChanged();
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();
            if (Message != null)
            {
                Message.StatusChanged -= WhenStatusChanged;
                Message.ProgressChanged -= WhenProgressChanged;
                if (Message.CancelCommand != null)
                {
                    Message.CancelCommand.CanExecuteChanged -= WhenCancellationExecutionChanges;
                }
            }
        }

        private void WhenProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            RaisePropertyChanged(() => Progress);
        }

        private void WhenStatusChanged(object sender, System.EventArgs e)
        {
            RaisePropertyChanged(() => Status);
        }

        private bool CanCancel()
        {
            // True only if a message is loaded, it has a cancel command, and that command can
            // execute with a null parameter.
            return Message != null && Message.AllowsCancellation && Message.CancelCommand.CanExecute(null);
        }

        private void Cancel()
        {
            _logger.InfoFormatted("Cancelling progress {0}", Message.Status);
            // Hides the dialog with Cancelled set to true before the caller's cancel command runs.
            Message.Hide(true);
            if (Message.CancelCommand != null)
            {
                Message.CancelCommand.Execute(null);
            }
        }
    }
}
