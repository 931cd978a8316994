/*
 * Models an app notification (message, caption, severity, priority, creation time) and delivers it
 * to the view through NotificationHub's static events. Notification holds the shared state and
 * raises Changed or DismissRequested when that state moves; ToastNotification and UserNotification
 * each implement Send by passing themselves to the matching hub overload. The hub only checks for
 * null, wraps the notification in NotificationEventArgs and raises its event, queued through
 * System.Mvvm.Current.BeginInvokeOnUI when Current is set and run directly otherwise. Subscribers
 * always receive a null sender and must read the notification from the args.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Windows.Input;

namespace Mvvm.Core.Notification
{
    public abstract class Notification
    {
        /// <summary>
        /// Delegates to the full constructor with NotificationPriority.Normal.
        /// </summary>
        protected Notification(string message, string caption, NotificationSeverity severity) : this(message, caption, severity, NotificationPriority.Normal)
        {
        }

        protected Notification(string message, string caption, NotificationSeverity severity, NotificationPriority priority)
        {
            this.Message = message;
            this.Caption = caption;
            this.Severity = severity;
            this.Priority = priority;
            // Local time, taken once at construction; Update does not refresh it.
            this.TimeStamp = DateTime.Now;
        }

        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Raised by Update here and, in UserNotification, whenever its actions or Processing
        /// change.
        /// </summary>
        public event EventHandler Changed;

        public event EventHandler DismissRequested;

        public string Caption { get; protected set; }

        public bool IsDismissed { get; private set; }

        public string Message { get; protected set; }

        public NotificationPriority Priority { get; private set; }

        public NotificationSeverity Severity { get; private set; }

        public abstract void Send();

        /// <summary>
        /// The flag is set before the event is raised, so DismissRequested handlers already see
        /// IsDismissed as true; BlockingUserNotification extends this to release its waiting
        /// thread.
        /// </summary>
        public virtual void Dismiss()
        {
            this.IsDismissed = true;
            this.RaiseDismissRequested();
        }

        /// <summary>
        /// Reopens a dismissed notification: it resets IsDismissed and raises Changed, not
        /// DismissRequested; severity, priority and TimeStamp stay as they were.
        /// </summary>
        public void Update(string message, string caption)
        {
            this.Caption = caption;
            this.Message = message;
            this.IsDismissed = false;
            this.RaiseChanged();
        }

        protected virtual void RaiseChanged()
        {
            // Copies the delegate so a handler removed between the null check and the call cannot
            // leave a null invocation.
            var handler = this.Changed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected virtual void RaiseDismissRequested()
        {
            var handler = this.DismissRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    public class NotificationEventArgs<T> : EventArgs
        where T : Notification
    {
        public NotificationEventArgs(T notification)
        {
            this.Notification = notification;
        }

        public T Notification { get; private set; }
    }

    /// <summary>
    /// Static bridge between code that sends notifications and the view that shows them;
    /// subscribers attach to the two request events.
    /// </summary>
    public static class NotificationHub
    {
        public static event EventHandler<NotificationEventArgs<ToastNotification>> ToastNotificationRequest;

        public static event EventHandler<NotificationEventArgs<UserNotification>> UserNotificationRequest;

        /// <summary>
        /// Internal, so outside this assembly notifications reach the hub only through their Send
        /// methods.
        /// </summary>
        internal static void SendNotification(UserNotification userNotification)
        {
            if (userNotification == null)
                throw new ArgumentNullException("userNotification");


            RaiseUserNotificationRequest(new NotificationEventArgs<UserNotification>(userNotification));
        }

        internal static void SendNotification(ToastNotification toastNotification)
        {
            if (toastNotification == null)
                throw new ArgumentNullException("toastNotification");


            RaiseToastNotificationRequest(new NotificationEventArgs<ToastNotification>(toastNotification));
        }

        /// <summary>
        /// With System.Mvvm.Current set, the handler is queued through BeginInvokeOnUI, so the
        /// sender's call returns before any subscriber runs; without it, subscribers run
        /// synchronously on the calling thread.
        /// </summary>
        private static void RaiseToastNotificationRequest(NotificationEventArgs<ToastNotification> args)
        {
            var handler = ToastNotificationRequest;
            if (handler != null)
            {
                if (System.Mvvm.Current != null)
                {
                    System.Mvvm.Current.BeginInvokeOnUI(() => handler(null, args));
                }
                else
                {
                    handler(null, args);
                }                
            }
        }

        /// <summary>
        /// Same dispatch rule as for toasts.
        /// </summary>
        private static void RaiseUserNotificationRequest(NotificationEventArgs<UserNotification> args)
        {
            var handler = UserNotificationRequest;
            if (handler != null)
            {
                if (System.Mvvm.Current != null)
                {
                    System.Mvvm.Current.BeginInvokeOnUI(() =>
                            handler(null, args));
                }
                else
                {
                    handler(null, args);
                }                
            }
        }
        public static bool IsUserNotificationVisible
        {
            // Reads the static flag of UserNotificationViewModel; the hub itself keeps no record
            // of what is shown.
            get { return ViewModel.UserNotificationViewModel.IsNotificationVisible; }
        }
    }


    /// <summary>
    /// Toast variant carrying a display color, an optional click command and an optional timeout; a
    /// null color or timeout is passed on unchanged for subscribers to handle.
    /// </summary>
    public class ToastNotification : Notification
    {
        public ToastNotification(string message, string caption, NotificationSeverity severity) : base(message, caption, severity)
        {
        }

        public string Color { get; set; }

        public ICommand Command { get; set; }

        public static ToastNotification Send(string message, string caption, NotificationSeverity severity, string color = null, ICommand clickCommand = null, TimeSpan? timeout = null)
        {
            // The object initializer runs before Send, so subscribers see Color, Command and
            // Timeout already set.
            var n = new ToastNotification(message, caption, severity) { Color = color, Command = clickCommand, Timeout = timeout };
            n.Send();

            return n;
        }

        public TimeSpan? Timeout { get; set; }

        public static ToastNotification Send(string message, string caption, string color = null, ICommand clickCommand = null, TimeSpan? timeout = null)
        {
            return Send(message, caption, NotificationSeverity.Normal, color, clickCommand, timeout);
        }

        /// <summary>
        /// SendError, SendSuccess and SendWarning use the severity overload with no color, while
        /// SendNormal uses the string-color overload, giving Normal severity with a fixed color.
        /// </summary>
        public static ToastNotification SendError(string message, string caption)
        {
            return Send(message, caption, NotificationSeverity.Error);
        }

        public static ToastNotification SendNormal(string message, string caption)
        {
            return Send(message, caption, "#333333");
        }

        public static ToastNotification SendSuccess(string message, string caption)
        {
            return Send(message, caption, NotificationSeverity.Success);
        }

        public static ToastNotification SendWarning(string message, string caption)
        {
            return Send(message, caption, NotificationSeverity.Warning);
        }

        public override void Send()
        {
            NotificationHub.SendNotification(this);
        }
    }
}
