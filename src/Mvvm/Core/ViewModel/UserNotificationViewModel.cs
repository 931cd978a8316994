/*
 * Shows one user notification at a time and queues the rest by priority. The constructor
 * subscribes to NotificationHub, and each request is either shown at once, when nothing is on
 * screen, or kept in a pending list sorted by Priority, lowest value first. When the shown
 * notification raises DismissRequested, or any of its actions runs its command, its handlers are
 * detached and the first pending notification takes its place. IsVisible change notifications and
 * IsVisibleChanged fire only when visibility actually changes. Cleanup must be called to detach
 * from the static hub.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using Mvvm.Core.Notification;

namespace Mvvm.Core.ViewModel
{
    public class UserNotificationViewModel : ViewModelBase
    {
        /// <summary>
        /// Kept in ascending Priority order; index 0 is shown next.
        /// </summary>
        private readonly List<UserNotification> _pending = new List<UserNotification>();
        private UserNotification _notification;

        public UserNotificationViewModel()
        {
            NotificationHub.UserNotificationRequest += WhenUserNotificationRequested;
        }

        /// <summary>
        /// Static, so it reflects whichever instance called Show last.
        /// </summary>
        public static bool IsNotificationVisible { get; private set; }

        public event EventHandler IsVisibleChanged;

        public UserNotification Notification
        {
            get { return _notification; }
            private set { Set(ref _notification, value); }
        }

        public bool IsVisible => Notification != null;

        private void WhenUserNotificationRequested(object sender, NotificationEventArgs<UserNotification> e)
        {
            if (Notification == null)
            {
                Show(e.Notification);
                return;
            }
            // Inserting before the first strictly greater Priority keeps arrival order among equal
            // priorities; for example, with pending [1,3] a new 2 goes to index 1, while a new 3
            // finds no match and is appended.
            var index = _pending.FindIndex(n => n.Priority > e.Notification.Priority);
            _pending.Insert(index < 0 ? _pending.Count : index, e.Notification);
        }

        private void Show(UserNotification notification)
        {
            // Captured before assigning, because IsVisible is derived from Notification.
            var wasVisible = IsVisible;
            Notification = notification;
            if (notification != null)
            {
                notification.DismissRequested += WhenDismissRequested;
                foreach (var action in notification.Actions) action.CommandExecuted += WhenActionExecuted;
            }
            IsNotificationVisible = IsVisible;
            if (wasVisible != IsVisible)
            {
                RaisePropertyChanged(() => IsVisible);
                IsVisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Any executed action dismisses the notification currently shown.
        /// </summary>
        private void WhenActionExecuted(object sender, EventArgs e)
        {
            Notification?.Dismiss();
        }

        private void WhenDismissRequested(object sender, EventArgs e)
        {
            var notification = (UserNotification)sender;
            notification.DismissRequested -= WhenDismissRequested;
            foreach (var action in notification.Actions) action.CommandExecuted -= WhenActionExecuted;
            // A queued notification may dismiss itself before it is shown, so it is dropped from
            // the queue and the shown one stays.
            _pending.Remove(notification);
            if (notification != Notification) return;

            UserNotification next = null;
            if (_pending.Count > 0)
            {
                next = _pending[0];
                _pending.RemoveAt(0);
            }
            // Passing null hides the view when the queue is empty.
            Show(next);
        }

        public override void Cleanup()
        {
            base.Cleanup();
            NotificationHub.UserNotificationRequest -= WhenUserNotificationRequested;
        }
    }
}
