namespace Notifications {
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System.Text.RegularExpressions;

	using Util;
	using Util.Cyan;
	using Util.IO;
	using Util.Statistics;

	using TrayAgent;
	using TrayAgent.Notifications;

	/// <summary>
	/// The channel of one configured notification: holds its options and its trigger, builds the
	/// notice, asks the policy to show it, and routes the panel's callbacks and the user's actions
	/// to the action handler. Subclasses decide what is built (PeekItem/BuildPresentation) and what
	/// is reported (the On* hooks).
	/// </summary>
	internal abstract class ExtraInfo {

		/// <summary>
		/// A placeholder in a notification text is its name in braces, e.g. "{AppName}"; the same
		/// token form the web data templates use.
		/// </summary>
		private static readonly Regex PlaceholderPattern = new Regex(@"\{([^{}\s]+)\}", RegexOptions.CultureInvariant);

		protected readonly NotificationActionHandler actionHandler;

		private readonly NotificationPolicy _policy;
		private readonly NotificationInfo _info;
		private readonly IdleCondition _condition;

		/// <summary>
		/// Notices whose launch (submit) was started and that are still on screen; the close
		/// reported for them is the completed one, not the cancelled one.
		/// </summary>
		private readonly HashSet<Notification> _started = new HashSet<Notification>();

		private readonly HashSet<Notification> _timedOut = new HashSet<Notification>();

		/// <summary>
		/// Notices whose command has run; a notice's command runs once, however often the panel
		/// reports its launch.
		/// </summary>
		private readonly ConditionalWeakTable<Notification, object> _launched = new ConditionalWeakTable<Notification, object>();

		private DateTime _elapsedMarkUtc = DateTime.UtcNow;

		/// <summary>
		/// When set, the web data reports the volume or network as unavailable. The triggers that
		/// supply those blocks fire only while theirs is there, so nothing here sets it.
		/// </summary>
		public bool isUnavailable;

		/// <summary>
		/// Asks a plugin trigger for its fixed summary when it holds no saved result.
		/// </summary>
		public bool WantPluginSummary;

		protected ExtraInfo(NotificationActionHandler handler, NotificationPolicy policy, NotificationInfo info, IdleCondition condition) {
			this.actionHandler = Check.ArgumentNotNull(handler, "handler");
			this._policy = Check.ArgumentNotNull(policy, "policy");
			this._info = Check.ArgumentNotNull(info, "info");
			this._condition = condition;
		}

		public string Name { get { return this._info.Name; } }

		public NotificationInfo NotificationOptions { get { return this._info; } }

		/// <summary>
		/// The display policy; the web agents use its ScheduleDisplay to take the panel down.
		/// </summary>
		public NotificationPolicy Policy { get { return this._policy; } }

		/// <summary>
		/// The trigger that provokes this notification; it supplies the placeholder values and the
		/// event data. May be null for a notification without a trigger.
		/// </summary>
		public IdleCondition SystemInfoProvider { get { return this._condition; } }

		/// <summary>
		/// Time since this channel was built or last displayed a notice.
		/// </summary>
		public TimeSpan GetElapsed() {
			return DateTime.UtcNow - this._elapsedMarkUtc;
		}

		/// <summary>
		/// Replaces each "{name}" in the text with the trigger's value for that placeholder. Names
		/// the trigger does not know (it hands them back unchanged) stay as written; a null value
		/// becomes empty text, and so does a null text.
		/// </summary>
		public string ProcessText(string text) {
			if (text == null)
				return string.Empty;

			IdleCondition provider = this._condition;
			if (provider == null || text.IndexOf('{') < 0)
				return text;

			return PlaceholderPattern.Replace(text, match => {
				string placeholder = match.Groups[1].Value;
				string value;
				try {
					value = provider.GetPlaceholderText(placeholder);
				} catch (Exception ex) {
					Log.Error(string.Format("[{0}] placeholder {1} failed", this.Name, placeholder), ex);
					return match.Value;
				}
				if (value == null)
					return string.Empty;
				if (string.Equals(value, placeholder, StringComparison.Ordinal))
					return match.Value;
				return value;
			});
		}

		#region Presentation

		/// <summary>
		/// Builds a fresh notice from the options; null when there is nothing to show.
		/// </summary>
		protected virtual Notification BuildPresentation() {
			return null;
		}

		/// <summary>
		/// The notice that would be shown next, without taking it.
		/// </summary>
		protected virtual Notification PeekItem() {
			return BuildPresentation();
		}

		/// <summary>
		/// Takes the notice that was shown and has closed.
		/// </summary>
		protected virtual void DequeueItem(Notification notification) {
		}

		/// <summary>
		/// Whether the channel has something it may show now; the trigger and the conditions are
		/// checked by IsReadyToShow.
		/// </summary>
		public virtual bool CanProcess() {
			return true;
		}

		/// <summary>
		/// True when the channel has something to show, the trigger (if any) is active, every
		/// condition of the notification holds and no expiry condition does.
		/// </summary>
		internal bool IsReadyToShow() {
			if (!CanProcess())
				return false;

			if (this._condition != null && !this._condition.IsActive())
				return false;

			foreach (Condition condition in this._info.Conditions) {
				if (!condition.IsActive())
					return false;
			}

			foreach (Condition expired in this._info.ExpiredConditions) {
				if (expired.IsActive())
					return false;
			}

			return true;
		}

		/// <summary>
		/// The kind of the notice last built, which "Don't show again" blocks; null before the
		/// first one.
		/// </summary>
		internal NotificationKind? PresentedKind { get; private set; }

		/// <summary>
		/// Builds the next notice and hands it to the policy, unless its kind is blocked. True
		/// means the policy took it.
		/// </summary>
		internal bool TryShow(NotificationBlocker blocker) {
			if (!CanProcess())
				return false;

			Notification notification = PeekItem();
			if (notification == null) {
				if (MainApplication.LogLevel > 1)
					Log.Info("[{0}] nothing to show", this.Name);
				return false;
			}

			this.PresentedKind = notification.Kind;
			if (blocker != null && blocker.IsBlocked(notification.Kind)) {
				Log.Info("[{0}] kind {1} is blocked", this.Name, notification.Kind);
				return false;
			}

			return this._policy.TryDisplay(notification, this);
		}

		/// <summary>
		/// The channel is no longer used: it lets go of what it listens to.
		/// </summary>
		internal virtual void Detach() {
		}

		/// <summary>
		/// The debug card's button: shows the notification now, whatever its trigger, conditions
		/// and period say, and records no show.
		/// </summary>
		public bool TreatClickedAction() {
			try {
				bool shown = TryShow(null);
				Log.Info("[{0}] shown on request: {1}", this.Name, shown);
				return shown;
			} catch (Exception ex) {
				Log.Error(string.Format("[{0}] cannot be shown", this.Name), ex);
				return false;
			}
		}

		#endregion

		#region Reporting hooks

		protected virtual void OnShown(Notification notification, DisplayPosition position, DisplayEffect effect) {
			LogNotification(notification, EventKey.Notification_Popup_Shown, position.ToString());
		}

		protected virtual void OnCompleted(Notification notification) {
		}

		public virtual void OnSnoozed(Notification notification) {
		}

		public virtual void OnClosed(Notification notification, EventKey eventKey, string screenshotKey) {
			LogNotification(notification, eventKey, screenshotKey);
		}

		public virtual void OnTimeout(Notification notification) {
		}

		/// <summary>
		/// Carries out the notice's submit command; the web agents carry out the command the page
		/// chose.
		/// </summary>
		public virtual void OnCommand(Notification notification) {
			if (this._info.SubmitCommand == NotificationAction.None) {
				Log.Info("[{0}] no submit command", this.Name);
				return;
			}
			bool done = this.actionHandler.HandleSubmit(this._info, notification);
			Log.Info("[{0}] submit {1}: {2}", this.Name, this._info.SubmitCommand, done);
		}

		#endregion

		#region Panel callbacks (main thread)

		/// <summary>
		/// The panel has taken the notice on screen.
		/// </summary>
		public void OnDisplaying(Notification notification, DisplayPosition position, DisplayEffect effect) {
			this._elapsedMarkUtc = DateTime.UtcNow;
			try {
				OnShown(notification, position, effect);
			} catch (Exception ex) {
				Log.Error(string.Format("[{0}] OnShown failed", this.Name), ex);
			}
		}

		/// <summary>
		/// The panel has taken the notice down. The close is reported as completed when its launch
		/// was started, as a timeout when its timer ran out, otherwise as cancelled; then the
		/// notice and the channel let go of it.
		/// </summary>
		public void OnClosed(Notification notification) {
			if (notification == null)
				return;

			bool started, timedOut;
			lock (this._started) {
				started = this._started.Contains(notification);
				timedOut = this._timedOut.Remove(notification);
			}

			EventKey eventKey;
			string screenshotKey;
			if (started) {
				eventKey = EventKey.NotifierAction;
				screenshotKey = "ClosednotifyCallX";
			} else if (timedOut) {
				eventKey = EventKey.Notification_Display_Timeout;
				screenshotKey = "ClosednotifyYPos";
			} else {
				eventKey = EventKey.NotificationCanceled;
				screenshotKey = "ClosednotifyYPos";
			}

			try {
				OnClosed(notification, eventKey, screenshotKey);
			} catch (Exception ex) {
				Log.Error(string.Format("[{0}] OnClosed failed", this.Name), ex);
			}

			try {
				DequeueItem(notification);
			} catch (Exception ex) {
				Log.Error(string.Format("[{0}] DequeueItem failed", this.Name), ex);
			}

			try {
				notification.OnClose();
			} catch (Exception ex) {
				Log.Error(string.Format("[{0}] OnClose failed", this.Name), ex);
			}

			// The start registration ends with the close, whatever the notice did with it.
			lock (this._started) {
				this._started.Remove(notification);
			}
		}

		/// <summary>
		/// The page asked to close with an address: it is opened in the browser (for a web notice
		/// as its browse URL, through its command).
		/// </summary>
		public void PerformNavigate__MainThreadContext(Notification notification, string actionString) {
			Log.Info("[{0}] navigate: {1}", this.Name, actionString);
			if (string.IsNullOrWhiteSpace(actionString))
				return;

			try {
				ProductNotification web = notification as ProductNotification;
				if (web != null) {
					web.BrowseUrl = actionString;
					RunCommand(web);
					return;
				}
				this.actionHandler.HandleAction(NotificationAction.OpenUrl, actionString, this.Name, null, null, notification.CreatedSeconds);
			} catch (Exception ex) {
				Log.Error(string.Format("[{0}] navigate failed", this.Name), ex);
			}
		}

		/// <summary>
		/// The display time ran out.
		/// </summary>
		public void PerformDefaultAction__MainThreadContext(Notification notification) {
			lock (this._started) {
				this._timedOut.Add(notification);
			}
			try {
				OnTimeout(notification);
			} catch (Exception ex) {
				Log.Error(string.Format("[{0}] OnTimeout failed", this.Name), ex);
			}
		}

		/// <summary>
		/// The user closed the notice: its reject command (if any) runs and the close is reported
		/// as a snooze.
		/// </summary>
		public void PerformDismiss__MainThreadContext(Notification notification) {
			try {
				if (this._info.RejectCommand != NotificationAction.None) {
					bool done = this.actionHandler.HandleReject(this._info, notification);
					Log.Info("[{0}] reject {1}: {2}", this.Name, this._info.RejectCommand, done);
				}
				OnSnoozed(notification);
			} catch (Exception ex) {
				Log.Error(string.Format("[{0}] dismiss failed", this.Name), ex);
			}
		}

		/// <summary>
		/// An action that belongs to no command (e.g. the click-through of a plain notice): only
		/// recorded.
		/// </summary>
		public void PerformAnonymousAction__MainThreadContext(Notification notification, EventKey eventKey, string action) {
			LogNotification(notification, eventKey, action);
		}

		#endregion

		#region Notification callbacks

		/// <summary>
		/// Records one statistics event about the notice.
		/// </summary>
		public void LogNotification(Notification notification, EventKey eventKey, string message) {
			if (MainApplication.LogLevel > 0)
				Log.Info("[{0}] {1}: {2}", this.Name, eventKey, message);
			try {
				CyanApplication.SharedApplication.StatisticsController.Append(eventKey,
					notification.Name,
					EventParameter.Message, message ?? string.Empty,
					EventParameter.Value_Priority, notification.Kind.ToString());
			} catch (Exception ex) {
				Log.Error(ex);
			}
		}

		/// <summary>
		/// The user launched the notice: its command runs and it counts as completed.
		/// </summary>
		public void AddStartNotification(Notification notification) {
			RunCommand(notification);
		}

		public void RemoveStartNotification(Notification notification) {
			lock (this._started) {
				this._started.Remove(notification);
			}
		}

		/// <summary>
		/// The web notice's launch: the command the page chose runs.
		/// </summary>
		public void LaunchProduct(ProductNotification notification) {
			RunCommand(notification);
		}

		/// <summary>
		/// A web notice is closing: if the channel holds more (a queue), the scheduler is asked to
		/// show the next one once the panel is down.
		/// </summary>
		public void ShowWindow(ProductNotification notification) {
			if (!CanProcess())
				return;
			NotificationManager manager = NotificationManager.Current;
			if (manager != null)
				CyanApplication.SharedApplication.MainThreadContext.Post(manager.FlushScheduler);
		}

		public void CaptureScreen(ProductNotification notification) {
			const string fileName = "ClosednotifyCallX";
			CyanApplication.SharedApplication.TakeWindowScreen__MainThreadContext(fileName, string.Empty);
		}

		private void RunCommand(Notification notification) {
			lock (this._started) {
				object seen;
				if (this._launched.TryGetValue(notification, out seen))
					return;
				this._launched.Add(notification, null);
				this._started.Add(notification);
			}
			try {
				OnCommand(notification);
			} catch (Exception ex) {
				Log.Error(string.Format("[{0}] command failed", this.Name), ex);
			}
			try {
				OnCompleted(notification);
			} catch (Exception ex) {
				Log.Error(string.Format("[{0}] OnCompleted failed", this.Name), ex);
			}
		}

		#endregion

		public override string ToString() {
			return this.Name;
		}
	}
}
