using System;
using System.Threading;
using GalaSoft.MvvmLight.Command;

namespace Mvvm.Core.Notification
{
    /// <summary>
    /// User notification that lets the sending thread wait until the user dismisses it or picks an
    /// action.
    /// </summary>
    public sealed class BlockingUserNotification : UserNotification
    {
        #region Fields
        /// <summary>
        /// The event starts unsignalled and is never reset, so once it is released, every later
        /// Wait returns at once.
        /// </summary>
        private readonly ManualResetEvent _event = new ManualResetEvent(false);
        #endregion

        #region Constructors
        /// <summary> Initializes a user notification with the given priority. </summary>
        public BlockingUserNotification(string message, string caption, NotificationSeverity severity, NotificationPriority priority)
            : base(message, caption, severity, priority)
        {
            // NOTHING TO DO HERE
        }

        /// <summary> Initializes a normal priority user notification. </summary>
        public BlockingUserNotification(string message, string caption, NotificationSeverity severity)
            : base(message, caption, severity)
        {
            // NOTHING TO DO HERE
        }
        #endregion

        #region Methods
        /// <summary>
        /// Actions are attached before Send so that the first display already shows them; the
        /// caller can then call Wait on the returned instance.
        /// </summary>
        public static BlockingUserNotification Send(string message, string caption, NotificationSeverity severity, NotificationPriority priority, params UserNotificationAction[] actions)
        {
            var n = new BlockingUserNotification(message, caption, severity, priority);
            n.SetUserActions(actions);
            n.Send();

            return n;
        }

        public static BlockingUserNotification SendError(string message, string caption, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Error, NotificationPriority.Normal, actions);
        }

        public static BlockingUserNotification SendError(string message, string caption, NotificationPriority priority, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Error, priority, actions);
        }

        public static BlockingUserNotification SendNormal(string message, string caption, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Normal, NotificationPriority.Normal, actions);
        }

        public static BlockingUserNotification SendNormal(string message, string caption, NotificationPriority priority, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Normal, priority, actions);
        }

        public static BlockingUserNotification SendSuccess(string message, string caption, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Success, NotificationPriority.Normal, actions);
        }

        public static BlockingUserNotification SendSuccess(string message, string caption, NotificationPriority priority, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Success, priority, actions);
        }

        public static BlockingUserNotification SendWarning(string message, string caption, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Warning, NotificationPriority.Normal, actions);
        }

        public static BlockingUserNotification SendWarning(string message, string caption, NotificationPriority priority, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Warning, priority, actions);
        }

        /// <summary> Dismisses the user notification and releases the waithandle blocking the sending thread. </summary>
        public override void Dismiss()
        {
            base.Dismiss();
            // The base dismissal runs first, so IsDismissed is already true when the waiting
            // thread resumes.
            SignalWaitHandle();
        }

        /// <summary> Waits until the user notification has been dismissed. </summary>
        public void Wait()
        {
            // Blocks with no time limit; calling this on the UI thread while the notification
            // needs that same thread to be dismissed can hang.
            _event.WaitOne();
        }

        /// <summary> Waits until the user notification has been either dismissed or the timeout period has passed. </summary>
        /// <param name="timeout">The number of milliseconds the calling thread should wait for the user notification to be dismissed.</param>
        public void Wait(int timeout)
        {
            // The return value of WaitOne is dropped, so the caller cannot tell whether the wait
            // ended by dismissal or by timeout.
            _event.WaitOne(timeout);
        }

        /// <summary> Waits until the user notification has been either dismissed or the timeout period has passed. </summary>
        /// <param name="timeSpan">The time the calling thread should wait for the user notification to be dismissed.</param>
        public void Wait(TimeSpan timeSpan)
        {
            _event.WaitOne(timeSpan);
        }

        private void SignalWaitHandle()
        {
            _event.Set();
        }
        #endregion

        #region Overridden Methods
        /// <summary> Performs actions when the user action command has completed executing. </summary>
        protected override void HandlePostCommandExecution()
        {
            base.HandlePostCommandExecution();
            // Choosing any action also releases waiting threads, even when the notification was
            // not dismissed.
            SignalWaitHandle();
        }
        #endregion
    }
}
