/*
 * Severity and priority levels for notifications. With no explicit values,
 * default(NotificationPriority) is High, its first member.
 */
namespace Mvvm.Core.Notification
{
    public enum NotificationSeverity
    {
        Normal,
        Info,
        Success,
        Warning,
        Error
    }

    public enum NotificationPriority
    {
        High,
        Normal,
        Low
    }
}
