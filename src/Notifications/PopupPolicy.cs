/*
 * Shows notifications in a single panel created at construction, and only while that panel is
 * hidden. Showing and hiding are marshalled to the main thread through InvokeOnMainThread.
 */
namespace Notifications {
	using MonoMac.AppKit;
	using MonoMac.Foundation;

	using Util.Diagnostics;
	using Util.IO;
	using System;
	using TrayAgent;

	internal sealed class PopupPolicy : NotificationPolicy {

		private readonly NotificationPanelController _panel;
		private int _crashLogCount;

		public PopupPolicy() {
			Log.Trace();

			// Resets the shared StartedAt, so each new PopupPolicy restarts the uptime baseline
			// used in logs.
			NotificationPolicy.StartedAt = DateTime.Now;
			this._panel = NotificationPanelController.Create(NotificationPanelType.Default);
		}

		/// <summary>
		/// When this is true, TryDisplay refuses every notification before performing any other
		/// check.
		/// </summary>
		[ExternalField("BlockAllNotifications", Description = "Block all popup messages")]
		private static bool? s_Block_All_Notifications = false;
		public bool IsPanelClosed() {
			Log.Trace();
			return !this._panel.IsVisible;
		}

		/// <summary>
		/// Ignores its argument and only queues a hide on the main thread. It returns true before
		/// the hide has run.
		/// </summary>
		public override bool ScheduleDisplay(Notification notification) {
			NSWorkspace.SharedWorkspace.InvokeOnMainThread(new NSAction(this.HidePanel__MainThreadContext));
			return true;
		}

		public void ClosePanelIfVisible() {
			if (null != this._panel) {
				if (this._panel.IsVisible) {
					this._panel.Hide();
				}
			}
		}

		public override bool IsDisplaying(Notification notification = null) {
			return this._panel.IsVisible;
		}
		public override bool CanClose(Notification notification) {
			return this._panel.IsShown;
		}

		/// <summary>
		/// Checks run in order: the global block, then IsSilenced, then panel visibility. A true
		/// result means the show was queued, not that it finished; exceptions from Show are logged
		/// and never reach the caller.
		/// </summary>
		public override bool TryDisplay(Notification notification, ExtraInfo extraInfo) {
			DisplayPosition displayPosition = notification.DisplayPosition;
			DisplayEffect displayEffect = DisplayEffect.Splash;

			if (2 < MainApplication.LogLevel) Log.Info("@@ Block All Notifications: ");
			if (s_Block_All_Notifications.HasValue && s_Block_All_Notifications.Value) {
				Log.Info("Blocked webService: ", notification.Title);
				return false;
			}

			if (notification.IsSilenced) {
				Log.Info("UsePlatformTimeZoneNotification: ", notification.Title, notification.Kind);
				return false;
			}

			if (!this._panel.IsVisible) {
				if (0 < MainApplication.LogLevel) Log.Info("@@ Background :: Unable to display-panel: ");

				// Example: 90.7 elapsed seconds truncate to 90 and are logged as -90.
				int nGap = (int)extraInfo.GetElapsed().TotalSeconds;
				nGap *= -1;
				Log.Info("@@ Background :: {0} / {1} / {2} / {3}", new object[] { extraInfo.Name, notification.Kind, nGap, (int)(DateTime.Now - NotificationPolicy.StartedAt).TotalSeconds });

				extraInfo.NotificationOptions.Update_logInfo_Show();
				Log.Info(extraInfo.NotificationOptions._logInfo_Show);
				notification.LastDisplayedAt = DateTime.Now;

				NSWorkspace.SharedWorkspace.InvokeOnMainThread(new NSAction(delegate() {
					try {
						this._panel.Show(notification, displayPosition, displayEffect);
					} catch (Exception x) {
						Log.Error(string.Format("@@ Crash D/P :: {0}", notification), x);
					}
				}));
				return true;
			}

			// The counter increments on every refusal, but only the first five refusals (counts 0
			// to 4) are logged.
			if (this._crashLogCount++ < 5)
				Log.Error("@@ Crash M/P !!");

			return false;
		}

		private void HidePanel__MainThreadContext() {
			if (this._panel.IsVisible) {
				this._panel.Hide();
			}
		}
	}
}
