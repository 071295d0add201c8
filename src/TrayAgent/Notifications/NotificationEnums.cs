/*
 * Declares serializable enums for the action a notification triggers and the size of its panel.
 */
using System;
using System.Xml.Serialization;
using Util;

namespace TrayAgent.Notifications
{
    [Serializable]
    public enum NotificationAction
    {
        /// <summary>
        /// None has value 0, so it is what an unassigned NotificationAction holds.
        /// </summary>
        None,
        StartMainApplication,
        SelectUninstallerPlugin,
        SelectAutoCleanupPluginAndStartScan,
        SelectAutoCleanupPluginAndStartReScan,
        SelectAutoCleanupPluginAndStartClean,
        OpenUrl,
        OpenBuyNow,
        OpenBuyNow_AV,
        OpenBuyNow_AT,
        OpenBuyNow_Upsale_AV,
        Open_SupportWizard
    }

    [Serializable]
    public enum PanelDimension
    {
        /// <summary>
        /// The values follow declaration order: Small is 0, Middle is 1 and Large is 2.
        /// </summary>
        Small,
        Middle,
        Large
    }
}
