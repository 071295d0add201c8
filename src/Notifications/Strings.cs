namespace Notifications
{
	/// <summary>
	/// Plain texts of the web notifications: the key their screenshots are saved under and the log
	/// format of their commands. Inside namespace Notifications this class is found before the
	/// TrayAgent.Strings resource enum, which no code here names without its namespace.
	/// </summary>
	internal static class Strings
	{
		internal const string _Application_Notification_TakeScreenshot = ".Application.Notification.TakeScreenshot";

		internal const string Controller_Notify_Command = "Controller:Command notification={0} command={1}";
	}
}
