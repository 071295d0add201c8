/*
 * Carries out the action tied to a notification button, either opening a web page or driving the
 * main application. HandleSubmit and HandleReject pick the action stored on the notification and
 * pass it to HandleAction, which dispatches through a switch. Most branches either send remote
 * messages to the main application in order or open a built URL in the preferred browser. The
 * rescan path first stops matching processes and deletes stored state, then starts the scan.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

using Mono.Posix;

using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

using Util;
using Util.IO;
using Util.Cyan;
using TrayAgent.Notifications;

namespace Notifications
{

	public class NotificationActionHandler
	{
		/// <summary>
		/// Captured once when the handler is built, so a handler keeps using whatever
		/// MainApplication.Current was at construction.
		/// </summary>
		private readonly MainApplication _application
		= MainApplication.Current;

		public NotificationActionHandler ()
		{
		}

		/// <summary>
		/// Tag identifying this launch path; it is passed when launching the app and with the
		/// show-window message.
		/// </summary>
		private static readonly string LaunchSource = "X-PC";

		public bool HandleAction (NotificationAction action,
			string command, string notificationName, string urlParam1, string urlParam2, int createdSeconds)
		{
			Log.Debug ("Execute notification action: Type: {0}, Command: {1}", action, command);
			// Returns false only where a branch does; the None action logs an error but still
			// reports true, and an action with no case throws.
			switch (action) {
			case NotificationAction.OpenUrl:
				return OpenUrl (command,
					notificationName, urlParam1, urlParam2, createdSeconds);

			case NotificationAction.OpenBuyNow:
				return OpenUrl (CyanProductInfo.BuyUrl,
					notificationName, urlParam1, urlParam2, createdSeconds);


			case NotificationAction.OpenBuyNow_AV:
				return OpenUrl (CyanProductInfo.BuyAntivirusUrl,
					notificationName, urlParam1, urlParam2, createdSeconds);


			case NotificationAction.OpenBuyNow_AT:
				return OpenUrl (CyanProductInfo.BuyAntiTheftUrl,
					notificationName, urlParam1, urlParam2, createdSeconds);


			case NotificationAction.OpenBuyNow_Upsale_AV:
				return OpenUrl (CyanProductInfo.BuyUpsaleAntivirusUrl,
					notificationName, urlParam1, urlParam2, createdSeconds);


			case NotificationAction.StartMainApplication:
				return StartMainApplication ();

			case NotificationAction.SelectUninstallerPlugin:
				return SelectUninstallerPlugin ();

			case NotificationAction.SelectAutoCleanupPluginAndStartScan:
				return StartAutoCleanupScan ();

			case NotificationAction.SelectAutoCleanupPluginAndStartReScan:
				return StartAutoCleanupReScan ();

			case NotificationAction.SelectAutoCleanupPluginAndStartClean:
				return StartAutoCleanupClean ();


			case NotificationAction.Open_SupportWizard:
				return OpenSupportWizard ();

			case NotificationAction.None:
				Log.Error ("Action from command failed, action value is used.");
				return true;

			default:
				throw new ArgumentException (string.Format ("Can't handle notification command \"{0}\".", action));
			}
		}

		internal bool HandleSubmit (NotificationInfo info, Notification notification)
		{
			Check.ArgumentNotNull (info, "i");
			NotificationAction action = info.SubmitCommand;
			// Both buttons use the notification's buy URL as the command, with an empty string in
			// place of null, and pass no extra URL parameters.
			return HandleAction (action, info.BuyNowUrl ?? string.Empty,
				info.Name, null, null, notification.CreatedSeconds);
		}

		internal bool HandleReject (NotificationInfo info, Notification notification)
		{
			Check.ArgumentNotNull (info, "i");
			NotificationAction action = info.RejectCommand;
			return HandleAction (action, info.BuyNowUrl ?? string.Empty,
				info.Name, null, null, notification.CreatedSeconds);
		}

		private bool StartMainApplication ()
		{
			MainProductInfo productInfo = MainApplication.GetProductInfo ();
			if (productInfo == null) {
				Log.Warn ("MainProductInfo is not initialized, can't launch/show the main app window.");
				return false;
			}

			// A running app is asked to show its window, and a stopped one is launched with the
			// launch tag; false is returned only when product info is missing.
			if (productInfo.IsRunning) {
				_application.SendRemoteMessage (UiTexts.ShowMainApplication, null);

			} else {
				_application.LaunchApplication (productInfo, LaunchSource);
			}

			return true;
		}

		private bool SelectUninstallerPlugin ()
		{
			// The messages are sent in this order: show the window with the launch tag, then
			// select the plugin.
			_application.SendRemoteMessage (UiTexts.ShowMainApplication, LaunchSource);
			_application.SendRemoteMessage (UiTexts.SelectUninstallerPlugin, null);
			return true;
		}

		private bool StartAutoCleanupScan ()
		{
			_application.SendRemoteMessage (UiTexts.ShowMainApplication, LaunchSource);
			_application.SendRemoteMessage (UiTexts.SelectAutoCleanupPlugin, null);
			_application.SendRemoteMessage (UiTexts.StartScan, null);
			return true;
		}

		/// <summary>
		/// First kills each process that has not exited, ignoring InvalidOperationException. Then
		/// it polls each process every 500 ms in its own task. With a 15 s timeout, each poll loop
		/// may run 16000 ms (32 rounds), but Task.WaitAll gives up after 15 s and returns false if
		/// any task is still running.
		/// </summary>
		public static bool WaitForProcessesExit (IList<Process> processes, TimeSpan timeout)
		{
			foreach (var process in processes) {
				try {
					Log.Info ("Process.Kill called.");
					if (!process.HasExited)
						process.Kill ();

				} catch (InvalidOperationException) {
				}
			}

			var tasks = processes.Select (target => Task.Factory.StartNew (() => {
				for (int remaining = (int)timeout.TotalMilliseconds + 1000; remaining > 0; remaining -= 500) {
					if (target.HasExited)
						return;
					System.Threading.Thread.Sleep (500);
				}
			})).ToArray ();
			bool success = Task.WaitAll (tasks, timeout);
			Log.Info ("All broker processes are finished.");
			return success;
		}

		private void KillPlatformWatcherProcesses ()
		{
			var processes = new System.Collections.Generic.List<Process> ();
			processes.AddRange (Process.GetProcessesByName ("zenleren platform watcher"));
			if (processes.Count == 0)
				return;

			// A failed wait is only logged; the rescan that calls this goes on regardless.
			if (!WaitForProcessesExit (processes, TimeSpan.FromSeconds (15))) {
				Log.Error ("Failed to kill all 'zenleren platform watcher' processes, installer won't be called.");
			}
		}

		private bool StartAutoCleanupReScan ()
		{
			KillPlatformWatcherProcesses ();
			// Deletion failures for the file and for the directory are caught and logged
			// separately, so one failure does not stop the other or the scan.
			string path = MainApplication.SecondaryDataPath.ExpandTildeInPath ();
			try {
				if (File.Exists (path)) {
					File.Delete (path);
					Log.Info ("Removed file " + path);
				}

			} catch (Exception ex) {
				Log.Error ("Failed to remove file " + path, ex);
			}

			// ServiceStateStorageDirPath is a folder; it is removed with everything in it.
			path = MainApplication.ServiceStateStorageDirPath.ExpandTildeInPath ();
			try {
				if (Directory.Exists (path)) {
					Directory.Delete (path, true);
					Log.Info ("Removed directory " + path);
				}

			} catch (Exception ex) {
				Log.Error ("Failed to remove directory " + path, ex);
			}

			StartAutoCleanupScan ();
			return true;
		}

		private bool OpenSupportWizard ()
		{
			try {
				MainProductInfo productInfo = MainApplication.GetProductInfo ();
				if (productInfo != null) {
					_application.ShowSupportWizard (SupportWizardLaunchReason.Help, productInfo);
				} else {
					Log.Warn ("AppProxy companion object is not initialized, can't show support wizard.");
				}

			} catch (Exception ex) {
				Log.Warn ("Failed to show AV support wizard from notification command.", ex);
			}

			return true;
		}

		private bool StartAutoCleanupClean ()
		{
			_application.SendRemoteMessage (UiTexts.ShowMainApplication, LaunchSource);
			_application.SendRemoteMessage (UiTexts.SelectAutoCleanupPlugin, null);
			_application.SendRemoteMessage (UiTexts.StartClean, null);
			return true;
		}

		private bool OpenUrl (string command, string notificationName, string urlParam1, string urlParam2, int createdSeconds)
		{
			// A null, empty or whitespace command opens nothing and returns false.
			if (string.IsNullOrWhiteSpace (command)) {
				return false;
			}

			string url = command.PatchPlaceholders ();
			Log.Debug ("Action (after targets patching): \"{0}\".", url);
			// Prefixing is decided on the original command: one starting with '/' is joined to the
			// site root, "chat" is left as is, and anything else goes under the incidents path.
			// URLs starting with "applewebdata" are never prefixed.
			if (!url.StartsWith ("applewebdata", StringComparison.InvariantCultureIgnoreCase)) {
				if (command [0] == '/') {
					url = "https://teams.example" + url;
				} else if (command != "chat") {
					url = "https://teams.example/incidents/" + url;
				}
			}

			// "chat" skips version lookup and FormatUrl; for the rest, the version comes from the
			// update checker, then product info, and stays empty if both throw.
			if (command != "chat") {
				string version = string.Empty;
				try {
					version = AppUpdateChecker.GetCurrentVersionString ();
					if (string.IsNullOrEmpty (version)) {
						version = CyanProductInfo.Current.AppInfo.Version.ToString ();
					}

				} catch (Exception ex) {
					Log.Warn ("Failed to get licenses info during processing of notification.", ex);
				}

				url = CyanProductInfo.FormatUrl (version, null, url, notificationName, urlParam1, urlParam2, false);
			}

			Util.WebX.WebBrowserType browser = Util.WebX.WebBrowserType.Default;
			MainProductInfo productInfo = MainApplication.GetProductInfo ();
			if (productInfo != null) {
				Util.WebX.WebBrowserType? preferred = productInfo.GetPreferredBrowser_FromReg ();
				if (preferred.HasValue)
					browser = preferred.Value;
			}

			// Appended to every URL, so 120 gives "...&tui=120".
			url = url + "&tui=" + createdSeconds;
			return _application.OpenUrlInWebBrowser (url, browser);
		}

		/// <summary>
		/// Returns true only when product info exists and the app is running, after sending the
		/// activate message; any exception is logged and gives false.
		/// </summary>
		public static bool ActivateRunningProduct ()
		{
			try {
				MainProductInfo productInfo = MainApplication.GetProductInfo ();
				if (productInfo == null) {
					Log.Warn ("AppProxy companion object is not initialized, can't check main application state.");
					return false;
				}

				if (productInfo.IsRunning) {
					MainApplication.Current.SendRemoteMessageNoReply (UiTexts.ActivateProduct);
					return true;
				}

			} catch (Exception ex) {
				Log.Error (ex);
			}
			return false;
		}
	}
}
