/*
 * Pairs an ICommand with a button label and exposes a wrapping command, Action, that runs the
 * inner command and then raises CommandExecuted, which UserNotification listens to. The factories
 * build the inner command from a delegate, an existing command or an empty body.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Windows.Input;

namespace Mvvm.Core.Notification
{
    public class UserNotificationAction
    {
        private readonly ICommand _action;

        public UserNotificationAction(ICommand action, string actionMessage)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            _action = action;

            ActionMessage = actionMessage;

            // Execute and CanExecute both pass null to the inner command, so any parameter from
            // the binding is dropped; CommandExecuted fires only after Execute returns without
            // throwing.
            Action = new RelayCommand(() =>
            {
                _action.Execute(null);
                RaiseCommandExecuted();
            }, () => _action.CanExecute(null));
        }

        public event EventHandler CommandExecuted;

        public ICommand Action { get; private set; }

        public string ActionMessage { get; private set; }

        public static UserNotificationAction ForAction(Action action, string message)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            return new UserNotificationAction(new StrongRelayCommand(action), message);
        }

        public static UserNotificationAction ForAction(Action action, Func<bool> canExecute, string message)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            return new UserNotificationAction(new StrongRelayCommand(action, canExecute), message);
        }

        public static UserNotificationAction ForCommand(ICommand command, string message)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            return new UserNotificationAction(command, message);
        }

        /// <summary>
        /// The body does nothing, so running it only raises CommandExecuted; UserNotification uses
        /// it as its default "Ok" button.
        /// </summary>
        public static UserNotificationAction NoOp(string message)
        {
            return new UserNotificationAction(new RelayCommand(() => { }, false), message);
        }

        private void RaiseCommandExecuted()
        {
            var handler = CommandExecuted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
