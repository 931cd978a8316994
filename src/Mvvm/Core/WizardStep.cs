using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Mvvm.Core
{
    /// <summary>
    /// A step within a wizard consists of a view and some command to advance, retreat or exit.
    /// </summary>
    public abstract class WizardStep : ViewModelBase
    {
        /// <summary>
        /// Initializes and creates the <see cref="IView"/> of this step.
        /// </summary>
        /// <returns>The newly created <see cref="IView"/> for this step.</returns>
        protected abstract IView CreateView();
        private ICommand _backCommand;
        private ICommand _nextCommand;
        private ICommand _okCommand;
        private IView _view;

        /// <summary>
        /// Access the command to go the next step.
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                return _nextCommand ?? (_nextCommand = new RelayCommand(
                                           GoNext,
                                           CanGoNext));
            }
        }

        /// <summary>
        /// Access the command to take an action on this step, usually ending the wizard.
        /// </summary>
        public ICommand OkCommand
        {
            get
            {
                return _okCommand ?? (_okCommand = new RelayCommand(SelectOk, CanSelectOk));
            }
        }

        /// <summary>
        /// Access the command to return to the prior step.
        /// </summary>
        public ICommand BackCommand
        {
            get
            {
                return _backCommand ?? (_backCommand = new RelayCommand(
                    GoBack, CanGoBack));
            }
        }

        /// <summary>
        /// Access the view for this step.
        /// </summary>
        public IView View
        {
            // The view is cached after the first non-null result. If CreateView returns null,
            // nothing is cached and the next read calls it again.
            get { return _view ?? (_view = InternalCreateView()); }
        }

        private IView InternalCreateView()
        {
            var view = CreateView();

            // Assume the wizard views are using this step's view model. Fine for initial purposes...
            if (view != null && view.DataContext == null)
            {
                view.DataContext = this;
            }

            return view;
        }

        /// <summary>
        /// Every action is disabled by default. A derived step overrides the Can method of each
        /// action it supports, and the wizard's commands follow these.
        /// </summary>
        protected virtual bool CanSelectOk()
        {
            return false;
        }

        protected virtual void SelectOk()
        {

        }

        protected virtual bool CanGoBack()
        {
            return false;
        }

        protected virtual void GoBack()
        {

        }

        protected virtual bool CanGoNext()
        {
            return false;
        }

        protected virtual void GoNext()
        {
        }
    }
}
