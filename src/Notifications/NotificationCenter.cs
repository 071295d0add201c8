using System;

using Util.Cyan;
using Util.IO;
using Util.Statistics;

namespace Notifications
{
    /// <summary>
    /// Posts an application event about a notification: it is logged and recorded in the
    /// statistics under the sending notification's name.
    /// </summary>
    internal static class NotificationCenter
    {
        public static void PostEvent(object sender, EventKey eventKey, string kind)
        {
            var notification = sender as Notification;
            string name = notification != null ? notification.Name : Convert.ToString(sender);
            Log.Info("Notification event {0} ({1}) from {2}", eventKey, kind, name);
            try
            {
                CyanApplication.SharedApplication.StatisticsController.Append(eventKey, name, EventParameter.SubType, kind ?? string.Empty);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
    }
}
