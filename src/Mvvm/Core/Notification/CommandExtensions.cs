using System;
using System.Windows.Input;

namespace Mvvm.Core.Notification
{
    /// <summary> 
    /// Provides easier way to create an automatic user notification action.
    /// </summary>
    /// <example>
    /// var fakeCommand = new StrongRelayCommand(DoSomething);
    /// var action = fakeCommand.ToNotificationAction("Yes? No?");
    /// </example>
    public static class CommandExtensions
    {
        /// <summary> Converts a regular command into a user notification action. </summary>
        /// <param name="command">The command that will be executed.</param>
        /// <param name="actionMessage">The message that will be displayed to the user.</param>
        public static UserNotificationAction ToNotificationAction(this ICommand command, string actionMessage)
        {
            // The null check happens here, so a null command fails at the call site rather than
            // inside the action constructor.
            if (command == null)
                throw new ArgumentNullException("command");

            return new UserNotificationAction(command, actionMessage);
        }
    }
}
