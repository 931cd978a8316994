/*
 * Represents a modal progress dialog request: showing it hands the message to its
 * ProgressViewModel through OnLoad and sends a WorkingMessage, and hiding it ends in OnHidden,
 * which hides that WorkingMessage. Setting Status or Progress raises StatusChanged or
 * ProgressChanged, which the view model turns into property notifications. Because Dispose hides
 * the dialog, the message can wrap a block of work in a using statement.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Mvvm.Core.Notification;
using GalaSoft.MvvmLight;

namespace Mvvm.Core.ViewModel
{
    public class ProgressMessage : ScreenChangeMessage<ProgressViewModel>, IDisposable
    {
        private int _progress;
        private string _status;
        /// <summary>
        /// The WorkingMessage sent on the latest show, kept so a reshow or hide can hide it.
        /// </summary>
        private WorkingMessage _workingMessage;

        public ProgressMessage(string status = null, bool indeterminant = true, NotificationPriority priority = NotificationPriority.High) : base(ViewContext.CleanOnMain)
        {
            Indeterminant = indeterminant;
            Priority = priority;
            Status = status;
            Type = ScreenRequestType.Dialog;
            IsBackPrevented = true;
            Animation = AnimationType.None;
        }

        public bool Indeterminant { get; set; }

        /// <summary>
        /// Determines if this progress status allows
        /// cancellation.
        /// </summary>
        public bool AllowsCancellation
        {
            // Cancellation is offered exactly when a command has been assigned; whether it can run
            // right now is a separate CanExecute check made by ProgressViewModel.
            get { return CancelCommand != null; }
        }

        /// <summary>
        /// Determines if this progress has a status or not.
        /// </summary>
        public bool HasStatus
        {
            // Whitespace-only text counts as no status, so " " gives false.
            get { return string.IsNullOrWhiteSpace(Status) == false; }
        }

        /// <summary>
        /// Provides a status to indicate what is happening during the progress.
        /// </summary>
        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                // Raised on every assignment, even when the new text equals the old one.
                RaiseStatusChanged();
            } 
        }

        /// <summary>
        /// Provides mechanism to update progress.
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                // No range check is made: a value of 150 or -5 is stored and passed on as is, and
                // the user state is always null.
                OnProgressChanged(new ProgressChangedEventArgs(_progress, null));
            }
        }

        /// <summary>
        /// Establishes the command that is to be executed when the user cancels the
        /// progress. When <see cref="CancelCommand"/> is <c>null</c>, then progress is
        /// not cancellable.
        /// </summary>
        public ICommand CancelCommand { get; set; }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public event EventHandler StatusChanged;

        protected virtual void OnProgressChanged(ProgressChangedEventArgs e)
        {
            var handler = ProgressChanged;
            if (handler != null) handler(this, e);
        }

        protected virtual void RaiseStatusChanged()
        {
            var handler = StatusChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Uses the default High priority and shows the message at once; the caller keeps the
        /// instance to update Status and Progress and later hide or dispose it.
        /// </summary>
        public static ProgressMessage Show(string status = null, bool indeterminant = true)
        {
            var progress = new ProgressMessage(status, indeterminant);
            ((ScreenChangeMessage)progress).Show();
            return progress;
        }

        internal protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);

            // The view model subscribes to this message's Status and Progress changes here.
            ViewModel.OnLoad(this);

            // On a reshow the previous WorkingMessage is hidden before a new one replaces it, so
            // only the latest is tracked.
            if (_workingMessage != null)
            {
                _workingMessage.Hide();
            }

            _workingMessage = WorkingMessage.Send(this);
        }

        public bool Cancelled { get; set; }

        public void Hide(bool isCancel)
        {
            // Set before hiding, so the cancel command that ProgressViewModel.Cancel runs after
            // the hide can read Cancelled.
            Cancelled = isCancel;
            Hide();
        }

        public void Dispose()
        {
            Hide();
        }

        internal protected override void OnHidden(ViewHost viewHost)
        {
            base.OnHidden(viewHost);

            if (_workingMessage != null)
            {
                _workingMessage.Hide();
            }
        }
    }
}
