using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Mvvm.Core.ViewModel
{
    /// <summary>
    /// Base for a screen loaded with a message of type T. Next and OK are disabled unless a
    /// subclass enables them.
    /// </summary>
    public abstract class ScreenViewModel<T> : ViewModelBase, IScreenViewModel<T> where T : ScreenChangeMessage
    {
        /// <summary>
        /// This method is called with the message when the screen is shown.
        /// </summary>
        public abstract void OnLoad(T message);

        /// <summary>
        /// <para>
        /// Can be used to prevent a back navigation from occurring, perform a follow on navigation, or just allow
        /// the back navigation to occur.
        /// </para>
        /// <para>The default does nothing and allows the back navigation.</para>
        /// </summary>
        /// <param name="args">To indicate the navigation is to be handled and prevented, set <see cref="BackNavigationArgs.Handled"/>.
        /// View model may show dialog, message, or perform navigation as the result.</param>
        public virtual void OnNavigateBack(BackNavigationArgs args)
        {
        }

        /// <summary>
        /// Created lazily. The RaiseCan methods skip a command that has never been read, since
        /// nothing can be bound to it yet.
        /// </summary>
        private RelayCommand _navigateNextCommand;
        private RelayCommand _selectOkCommand;

        public ICommand NavigateNextCommand
        {
            get
            {
                return _navigateNextCommand ?? (_navigateNextCommand = new RelayCommand(
                                           NavigateNext,
                                           CanNavigateNext));
            }
        }

        public ICommand SelectOkCommand
        {
            get
            {
                return _selectOkCommand ?? (_selectOkCommand = new RelayCommand(SelectOk, CanSelectOk));
            }
        }

        /// <summary>
        /// Sends the shared BackNavigationArgs.Invalidate instance through the messenger, so back
        /// navigation availability is checked again.
        /// </summary>
        protected void InvalidateBackNavigation()
        {
            // Send the navigation to the viewHost... be done, revalidate command.
            this.MessengerInstance.Send(BackNavigationArgs.Invalidate);
        }

        /// <summary>
        /// This method indicates if the navigation back is allowed.
        /// </summary>
        public virtual bool CanNavigateBack()
        {
            // Back navigation is allowed unless a subclass overrides this.
            return true;
        }

        protected virtual bool CanNavigateNext()
        {
            return false;
        }

        protected virtual void NavigateNext()
        {
        }

        /// <summary>
        /// WizardViewModel overrides the OK pair to forward to its current step.
        /// </summary>
        protected virtual bool CanSelectOk()
        {
            return false;
        }

        protected virtual void SelectOk()
        {
        }

        protected void RaiseCanSelectOkChanged()
        {
            if (_selectOkCommand != null)
            {
                _selectOkCommand.RaiseCanExecuteChanged();
            }
        }

        protected void RaiseCanNavigateNextChanged()
        {
            if (_navigateNextCommand != null)
            {
                _navigateNextCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
