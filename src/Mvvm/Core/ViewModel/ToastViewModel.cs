/*
 * ToastCount reports how many of a panel's toasts have one severity and re-raises its properties
 * on every change to the panel's collection. ToastViewModel wraps a ToastNotification for binding
 * and turns the model's Changed event into Caption and Message notifications. Both its
 * RemoveCommand and the model's DismissRequested event go to the dismiss callback supplied by the
 * owner. Both classes subscribe to events in their constructors, and Cleanup must be called to
 * detach them.
 */
using System;
using System.Linq;
using GalaSoft.MvvmLight;
using System.Windows.Input;

namespace Mvvm.Core.ViewModel
{
    public class ToastCount : ViewModelBase
    {
        private readonly ToastPanelViewModel _vm;

        public ToastCount(ToastPanelViewModel vm, Notification.NotificationSeverity severity)
        {
            this._vm = vm;
            this.Severity = severity;
            this._vm.Toasts.CollectionChanged += this.WhenToastCollectionChanges;
        }

        public Notification.NotificationSeverity Severity { get; }

        /// <summary>
        /// Recomputed by a linear scan of the panel's toasts on every read.
        /// </summary>
        public int Count => this._vm?.Toasts == null ? 0 : this._vm.Toasts.Count(toast => toast.Severity == this.Severity);

        public bool HasNotifications => this.Count > 0;


        public override void Cleanup()
        {
            base.Cleanup();

            this._vm.Toasts.CollectionChanged -= this.WhenToastCollectionChanges;
        }

        /// <summary>
        /// Raised for every kind of collection change, including resets, because the count is
        /// derived rather than stored.
        /// </summary>
        private void WhenToastCollectionChanges(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.RaisePropertyChanged(() => this.Count);
            this.RaisePropertyChanged(() => this.HasNotifications);
        }
    }

    public sealed class ToastViewModel : ViewModelBase
    {
        private readonly Notification.ToastNotification _notification;
        private readonly Action<ToastViewModel> _dismissAction;
        private ICommand _removeCommand;

        /// <summary>
        /// Both arguments are required and a null for either throws ArgumentNullException. The
        /// subscriptions made here keep this object reachable from the notification until Cleanup.
        /// </summary>
        public ToastViewModel(Notification.ToastNotification notification, System.Action<ToastViewModel> dismissAction)
        {
            if (notification == null)
            {
                throw new ArgumentNullException("notification");
            }

            if (dismissAction == null)
            {
                throw new ArgumentNullException("dismissAction");
            }

            this._notification = notification;
            this._dismissAction = dismissAction;
            this._notification.Changed += this.WhenNotificationChanges;
            this._notification.DismissRequested += this.WhenNotificationDismissRequested;
        }

        private void WhenNotificationDismissRequested(object sender, EventArgs e)
        {
            Dismiss();
        }

        private void WhenNotificationChanges(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => Caption);
            RaisePropertyChanged(() => Message);
        }

        public string Caption => this._notification.Caption;

        public Notification.ToastNotification Notification => this._notification;

        public string Message => this._notification.Message;

        public Notification.NotificationSeverity Severity => this._notification.Severity;

        public DateTime TimeStamp => this._notification.TimeStamp;

        public ICommand RemoveCommand => this._removeCommand ?? (this._removeCommand = new StrongRelayCommand(Dismiss));

        /// <summary>
        /// The callback decides what dismissal means; the panel's callback removes the toast only
        /// while RemoveOnDismiss is true.
        /// </summary>
        private void Dismiss()
        {
            this._dismissAction.Invoke(this);
        }

        public override void Cleanup()
        {
            base.Cleanup();

            this._notification.Changed -= this.WhenNotificationChanges;
            this._notification.DismissRequested -= this.WhenNotificationDismissRequested;
        }
    }
}
