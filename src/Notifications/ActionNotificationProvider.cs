/*
 * Turns a notification's stored options into a MacNotification ready for display. All four texts
 * pass through ProcessText. The image comes from a file when one exists and otherwise from the
 * icon setting. Timeout, panel size and position are then copied across.
 */
using MonoMac.AppKit;

using TrayAgent.Notifications;

namespace Notifications
{
    internal sealed class ActionNotificationProvider : ExtraInfo
    {
        public ActionNotificationProvider(
            NotificationActionHandler handler,
            NotificationPolicy policy,
            NotificationInfo info,
            IdleCondition condition)
            : base(handler, policy, info, condition)
        {
        }

        protected override Notification BuildPresentation()
        {
            string uniqueid = this.Name;
            NotificationInfo info = this.NotificationOptions;
            string title = ProcessText(info.Title);
            string message = ProcessText(info.Message);
            string submitText = ProcessText(info.SubmitButtonText);
            string rejectText = ProcessText(info.RejectButtonText);
            MacNotification notification = new MacNotification(this, uniqueid, title, message);
            notification.SetSubmitButtonText(submitText);
            notification.SetRejectButtonText(rejectText);
            string iconPath = info.IconPath;
            // A custom image is used only when the path is non-blank and the file exists; any
            // other case, including a missing file, falls back to the icon value from info.Icon.
            if (!string.IsNullOrWhiteSpace(iconPath) && System.IO.File.Exists(iconPath))
            {
                Util.IO.Log.Debug("[{0}]: Creating nsimage from: {1}", uniqueid, iconPath);
                // The NSImage is created inside the main-thread callback rather than on the
                // calling thread.
                NSWorkspace.SharedWorkspace.InvokeOnMainThread(() => notification.SetCustomImage(new NSImage(iconPath)));
            }
            else
            {
                notification.SetIcon(info.Icon);
            }
            long displayTimeoutSeconds = info.DisplayTimeoutSeconds;
            // A zero or negative timeout leaves WaitBeforeClose at the notification's own value.
            if (displayTimeoutSeconds > 0L)
                notification.WaitBeforeClose = displayTimeoutSeconds;
            notification.SetPanelSize(info.PanelSize);
            notification.DisplayPosition = info.DisplayPosition;
            return notification;
        }
    }
}
