using System;

namespace Notifications
{
    /// <summary>
    /// Kind of a pop-up notice. Stored by name in the notification configuration (NotificationInfo.Kind)
    /// and as a blocked list in the user settings, so it is serializable and its names must stay.
    /// </summary>
    [Serializable]
    public enum NotificationKind
    {
        Unknown = 0,
        NotificationResult,
        WebContent,
        Agent,
        Close,
        Html,
        WebNotification,
        WebNotificationQueue
    }
}
