/*
 * Dialog-style notification that offers the user a list of actions (buttons) and is routed to
 * subscribers through NotificationHub. When no custom actions are set, Actions falls back to a
 * single "Ok" no-op action owned by the instance. Every registered action, default or custom, has
 * its CommandExecuted event wired to WhenCommandExecutes, which calls the virtual
 * HandlePostCommandExecution hook; BlockingUserNotification overrides that hook to release a
 * thread waiting on the notification. Changing the actions or Processing raises Changed so a bound
 * view can refresh.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Mvvm.Core.Notification
{
    public class UserNotification : Notification
    {
        private readonly List<UserNotificationAction> _actions;
        private readonly IList<UserNotificationAction> _defaultActions;
        private bool _processing;

        /// <summary>
        /// Builds both lists and hooks the default "Ok" action, so pressing it still reaches
        /// HandlePostCommandExecution.
        /// </summary>
        public UserNotification(string message, string caption, NotificationSeverity severity, NotificationPriority priority)
            : base(message, caption, severity, priority)
        {
            _actions = new List<UserNotificationAction>();

            // A new no-op action per instance, so hooking it never links two notifications.
            _defaultActions = new List<UserNotificationAction> { UserNotificationAction.NoOp("Ok") };
            AttachDefaultCommands();
        }

        /// <summary>
        /// Calling with no actions gives an empty params array, not null, so that call takes the
        /// SetUserActions branch; only an explicit null takes the default-hook branch.
        /// </summary>
        public UserNotification(string message, string caption, NotificationSeverity severity, NotificationPriority priority, string checkboxMessage = null, params UserNotificationAction[] actions) : base(message, caption, severity, priority)
        {
            _actions = new List<UserNotificationAction>();

            _defaultActions = new List<UserNotificationAction> { UserNotificationAction.NoOp("Ok") };
            CheckBoxMessage = checkboxMessage;

            if (actions == null)
            {
                AttachDefaultCommands();
            }
            else
            {
                SetUserActions(actions);
            }
        }

        public UserNotification(string message, string caption, NotificationSeverity severity) : base(message, caption, severity)
        {
            _actions = new List<UserNotificationAction>();

            _defaultActions = new List<UserNotificationAction> { UserNotificationAction.NoOp("Ok") };
            AttachDefaultCommands();
        }

        public ReadOnlyCollection<UserNotificationAction> Actions
        {
            get
            {
                   // Custom actions win whenever at least one is set. Example: after
                   // SetUserActions() with no arguments, Count is 0 and the single "Ok" default is
                   // returned. Each get returns a new wrapper.
                   return _actions.Count > 0 ?
                        new ReadOnlyCollection<UserNotificationAction>(_actions) :
                        new ReadOnlyCollection<UserNotificationAction>(_defaultActions);               
            }
        }

        /// <summary> Gets or sets whether the associated action is in the process of executing </summary>
        public bool Processing
        {
            get { return _processing; }
            // Raises Changed on every assignment, even when the value is unchanged.
            set
            {
                _processing = value;
                RaiseChanged();
            }
        }

        public string CheckBoxMessage { get; set; }

        public bool CheckBoxIsChecked { get; set; }

        private void AttachDefaultCommands()
        {
            // Index 0 because the default list always holds exactly one action.
            _defaultActions[0].CommandExecuted += WhenCommandExecutes;
        }

        /// <summary>
        /// The four-argument constructor hooks the default action first; an empty actions array
        /// keeps "Ok" visible, while an explicit null makes SetUserActions throw before anything is
        /// sent. Actions are set before Send so subscribers see the final list.
        /// </summary>
        public static UserNotification Send(string message, string caption, NotificationSeverity severity, NotificationPriority priority, params UserNotificationAction[] actions)
        {
            var n = new UserNotification(message, caption, severity, priority);
            n.SetUserActions(actions);
            n.Send();

            return n;
        }

        public static UserNotification SendError(string message, string caption, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Error, NotificationPriority.Normal, actions);
        }


        public static UserNotification SendError(string message, string caption, NotificationPriority priority, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Error, priority, actions);
        }


        /// <summary>
        /// These overloads wrap a plain delegate as the single button, labelled "Ok" when
        /// buttonText is null.
        /// </summary>
        public static UserNotification SendError(string message, string caption, Action action, string buttonText = null)
        {
            var userNotificationActions = new[] { UserNotificationAction.ForAction(action, buttonText ?? "Ok") };
            return SendError(message, caption, userNotificationActions);
        }

        public static UserNotification SendNormal(string message, string caption, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Normal, NotificationPriority.Normal, actions);
        }

        public static UserNotification SendNormal(string message, string caption, NotificationPriority priority, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Normal, priority, actions);
        }


        public static UserNotification SendNormal(string message, string caption, Action action, string buttonText = null)
        {
            var userNotificationActions = new[] { UserNotificationAction.ForAction(action, buttonText ?? "Ok") };
            return SendNormal(message, caption, userNotificationActions);
        }
        public static UserNotification SendSuccess(string message, string caption, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Success, NotificationPriority.Normal, actions);
        }

        public static UserNotification SendSuccess(string message, string caption, Action action, string buttonText = null)
        {
            var userNotificationActions = new[] { UserNotificationAction.ForAction(action, buttonText ?? "Ok") };
            return SendSuccess(message, caption, userNotificationActions);
        }

        public static UserNotification SendSuccess(string message, string caption, NotificationPriority priority, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Success, priority, actions);
        }

        public static UserNotification SendWarning(string message, string caption, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Warning, NotificationPriority.Normal, actions);
        }

        public static UserNotification SendWarning(string message, string caption, NotificationPriority priority, params UserNotificationAction[] actions)
        {
            return Send(message, caption, NotificationSeverity.Warning, priority, actions);
        }

        public static UserNotification SendWarning(string message, string caption, Action action, string buttonText = null)
        {
            var userNotificationActions = new[] { UserNotificationAction.ForAction(action, buttonText ?? "Ok") };
            return SendWarning(message, caption, userNotificationActions);
        }

        public override void Send()
        {
            NotificationHub.SendNotification(this);
        }

        /// <summary>
        /// Unsubscribes before clearing so a removed action that is reused elsewhere no longer
        /// triggers this notification's hook; the default action stays hooked.
        /// </summary>
        public void ClearActions()
        {
            foreach (var a in _actions)
            {
                a.CommandExecuted -= WhenCommandExecutes;
            }

            _actions.Clear();
        }

        /// <summary>
        /// Replaces rather than appends to the current actions, and raises Changed once after the
        /// whole list is in place.
        /// </summary>
        public void SetUserActions(params UserNotificationAction[] actions)
        {
            if (actions == null)
                throw new ArgumentNullException("actions");

            ClearActions();

            foreach (var action in actions)
            {
                action.CommandExecuted += WhenCommandExecutes;
                this._actions.Add(action);
            }
            RaiseChanged();
        }

        /// <summary>
        /// Runs after any hooked action's command has finished executing; the base version does
        /// nothing.
        /// </summary>
        protected virtual void HandlePostCommandExecution()
        {
        }


        /// <summary>
        /// One handler shared by all actions; the sender is ignored, so every action triggers the
        /// same hook.
        /// </summary>
        private void WhenCommandExecutes(object sender, EventArgs e)
        {
            HandlePostCommandExecution();
        }
    }
}
