/*
 * Runs a multi-step wizard inside one screen: CurrentStep selects the active WizardStep, and the
 * wizard's Next, Back and Ok commands delegate to that step's commands. Each step assigned is
 * remembered so that Cleanup can clean it up. The step's lazily created View becomes
 * CurrentStepContent for the screen to display. Ok and Close both hide the message stored by
 * OnLoad.
 */
using System.Collections.Generic;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core.ViewModel;

namespace Mvvm.Core
{
    /// <summary>
    /// Establishes a step-by-step wizard view model that uses a single message.
    /// </summary>
    /// <typeparam name="T">The <see cref="ScreenChangeMessage"/> that allows us to message screen changes before the screen view has been selected.</typeparam>
    /// <typeparam name="TStep">
    /// The <see cref="WizardStep"/> represents an individual page of content of the wizard.
    /// </typeparam>
    public abstract class WizardViewModel<T, TStep> : ScreenViewModel<T> where T : ScreenChangeMessage where TStep : WizardStep
    {
        public T Message { get; private set; }
        /// <summary>
        /// Each distinct non-null step ever made current, in first-use order; read only by Cleanup.
        /// </summary>
        private readonly List<TStep> _steps = new List<TStep>();

        public ICommand NextCommand
        {
            get
            {
                return _nextCommand ?? (_nextCommand = new RelayCommand(
                                           GoNext,
                                           CanGoNext));
            }
        }

        public ICommand OkCommand
        {
            get
            {
                return _okCommand ?? (_okCommand = new RelayCommand(SelectOk, CanSelectOk));
            }
        }

        public ICommand BackCommand
        {
            get
            {
                return _backCommand ?? (_backCommand = new RelayCommand(
                    GoBack, CanGoBack));
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                // Hides the message given to OnLoad; this command has no CanExecute condition and
                // does not call CanClose.
                return _closeCommand ?? (_closeCommand = new RelayCommand(
                    () => Message.Hide()));
            }
        }

        private bool CanGoBack()
        {
            // False when no step is current, so the command is disabled before the first step is
            // set.
            return CurrentStep != null && CurrentStep.BackCommand.CanExecute(null);
        }

        private void GoBack()
        {
            CurrentStep.BackCommand.Execute(null);
        }

        /// <summary>
        /// These overrides also serve the inherited SelectOkCommand, so it and OkCommand behave
        /// alike.
        /// </summary>
        protected override bool CanSelectOk()
        {
            return CurrentStep != null && CurrentStep.OkCommand.CanExecute(null);
        }

        protected override void SelectOk()
        {
            CurrentStep.OkCommand.Execute(null);
            // The step's OK action runs first, then the whole wizard is hidden.
            Message.Hide();
        }

        private bool CanGoNext()
        {
            return CurrentStep != null && CurrentStep.NextCommand.CanExecute(null);
        }

        private void GoNext()
        {
            CurrentStep.NextCommand.Execute(null);
        }

        private ICommand _backCommand;
        private ICommand _nextCommand;
        private ICommand _okCommand;
        private ICommand _closeCommand;
        private TStep _currentStep;
        private IView _currentStepContent;

        public TStep CurrentStep
        {
            get
            {
                return _currentStep;
            }
            set
            {
                // Set returns false when the same step is assigned again, so nothing below runs a
                // second time.
                if (this.Set(ref _currentStep, value))
                {
                    // Contains keeps the list free of duplicates when a step is made current
                    // again.
                    if (value != null && _steps.Contains(value) == false)
                    {
                        _steps.Add(value);
                    }

                    // Reading View creates the step's view on first use and reuses it afterwards.
                    CurrentStepContent = _currentStep == null
                        ? null
                        : _currentStep.View;

                    
                }
            }
        }

        public virtual bool CanClose()
        {
            return true;
        }

        public override void Cleanup()
        {
            foreach (var step in _steps)
            {
                step.Cleanup();
            }

            // Cleared so that a second Cleanup does not clean the same steps again.
            _steps.Clear();
        }

        public IView CurrentStepContent
        {
            get { return _currentStepContent; }
            set { this.Set(ref _currentStepContent, value); }
        }

        public override void OnLoad(T message)
        {
            Message = message;
        }
    }


}
