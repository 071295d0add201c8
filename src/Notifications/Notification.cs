/*
 * Represents one tray notification. It holds the notification's kind, name, title, message and
 * creation time, and supplies display settings that subclasses may override. User actions are sent
 * back to the ExtraInfo channel the notification was created with, through the channel's
 * __MainThreadContext methods. LastDisplayedAt is the one piece of mutable state shared with the
 * display policy: PopupPolicy sets it when it shows the panel, and ReportStatistics reads it to
 * measure how long the notification stayed on screen.
 */
namespace Notifications {
	using System;

	using MonoMac.AppKit;
	using MonoMac.Foundation;

	using Drawing = System.Drawing;

	using Util;
	using Util.Cyan;
	using Util.IO;
	using Util.ResourceManagement;
	using Util.Statistics;

	using TrayAgent;
	using TrayAgent.Notifications;

	[System.Diagnostics.DebuggerDisplay("Name={Name}")]
	internal abstract class Notification {

		/// <summary>
		/// Every action method below (Dispatch, Accept, Dismiss, LaunchProduct) forwards to this
		/// channel, so it is fixed for the notification's lifetime.
		/// </summary>
		public readonly ExtraInfo Channel;

		private readonly string _applicationName;
		private readonly string _name;
		private readonly NotificationKind _kind;
		private readonly string _title;
		private readonly string _message;

		/// <summary>
		/// Captured once in the constructor, in seconds, from GetTimeStamp_Seconds_2016b, and never
		/// updated afterwards.
		/// </summary>
		public readonly int CreatedSeconds;

		/// <summary>
		/// Stays default(DateTime) until a policy assigns it just before showing the panel.
		/// </summary>
		public DateTime LastDisplayedAt;

		/// <summary>
		/// Any negative value means "no override"; the WaitBeforeClose getter then falls back to
		/// the configured default.
		/// </summary>
		private float _waitBeforeClose = -1f;

		/// <summary>
		/// Validation runs before any field is assigned. The name must pass ArgumentNotWhiteSpace,
		/// while the title and message only have to be non-null, so they may be empty.
		/// </summary>
		protected Notification(ExtraInfo channel, NotificationKind kind, string name, string title, string message) {
			Check.ArgumentNotNull(channel, "owner");
			Check.ArgumentNotWhiteSpace(name, "title");
			Check.ArgumentNotNull(title, "message");
			Check.ArgumentNotNull(message, "[nullable] hpi.realPhoneNumber");
			Log.Trace(StringPool.ReadPooledString(58185), kind);
			this.Channel = channel;
			this._name = name;
			this._kind = kind;
			this._title = title;
			this._message = message;
			// The product name is read once here, so later changes to the application's product
			// name do not reach existing notifications.
			this._applicationName = MainApplication.Current.ProductName;
			this.CreatedSeconds = util_AppConfig.ServerClient_Definitions.GetTimeStamp_Seconds_2016b();
		}

		/// <summary>
		/// Subclasses override this to change ordering; the base value of 0 makes all base
		/// notifications rank equally.
		/// </summary>
		public virtual long SortOrder { get { return 0L; } }

		public string Name { get { return this._name; } }

		protected string ApplicationName { get { return this._applicationName; } }

		public virtual bool IsEnabled { get { Log.Trace(); return true; } }

		public NotificationKind Kind { get { Log.Trace(); return this._kind; } }

		public string Title { get { return this._title; } }

		public string Message { get { return this._message; } }

		/// <summary>
		/// True when the kind is blocked.
		/// </summary>
		public bool IsKindBlocked { get { return NotificationBlocker.Instance.IsBlocked(this._kind); } }

		public virtual bool IsUrgent { get { return false; } }

		#region Display properties

		public virtual NSImage Icon { get { return Icons.AppMacshinyImage.AsNSImage(); } }

		/// <summary>
		/// Example: when unset (-1), the getter returns the configured WaitingBeforeClose. After
		/// setting it to 0, the getter returns 0, because 0 &gt;= 0. Setting it to -2 restores the
		/// configured value.
		/// </summary>
		public virtual float WaitBeforeClose { get { return this._waitBeforeClose >= 0f ? this._waitBeforeClose : Floats.WaitingBeforeClose.AsFloat(); } set { this._waitBeforeClose = value; } }

		public virtual bool ShowsInPanel { get { return true; } }

		public virtual NSAttributedString LaunchOutText { get { return StyledStrings.LaunchOut.AsNSAttributedString(); } }

		public virtual NSAttributedString LaunchOverText { get { return StyledStrings.LaunchOver.AsNSAttributedString(); } }

		public virtual NSAttributedString CloseOutText { get { return StyledStrings.CloseOut.AsNSAttributedString(); } }

		public virtual NSAttributedString CloseOverText { get { return StyledStrings.CloseOver.AsNSAttributedString(); } }

		public virtual bool HasCloseButton { get { return true; } }

		public virtual NSAttributedString DoNotShowAgainOverText { get { return StyledStrings.DonotShowAgainOver.AsNSAttributedString(); } }

		public virtual NSAttributedString DoNotShowAgainOutText { get { return StyledStrings.DonotShowAgainOut.AsNSAttributedString(); } }

		public virtual Drawing.SizeF TitleSize { get { return Sizes.DefaultTitleSize.AsSizeF(); } }

		public virtual Drawing.SizeF MessageSize { get { return Sizes.DefaultMessageSize.AsSizeF(); } }

		public virtual bool IsModal { get { return false; } }

		public virtual PanelDimension PanelSize { get { return PanelDimension.Middle; } }

		/// <summary>
		/// PopupPolicy.TryDisplay reads this and hands it to the panel, so it must be set before
		/// display.
		/// </summary>
		public DisplayPosition DisplayPosition { get; set; }

		#endregion

		/// <summary>
		/// Appends a NotifierAction event containing the name, message and title, a menu-command
		/// tag chosen by the click-through flag, and the time since LastDisplayedAt. Example: shown
		/// at 10:00:00 and reported at 10:00:07.5, the duration is "7.5". A window screen capture
		/// under a fixed file name follows.
		/// </summary>
		protected void ReportStatistics(bool appUserClickThrough) {
			TimeSpan displayDuration = DateTime.Now - this.LastDisplayedAt;
			CyanApplication.SharedApplication.StatisticsController.Append(EventKey.NotifierAction, this.Name, EventParameter.AppUserProductCode, this.Message, EventParameter.StyledNotificationKind, this.Title, EventParameter.MenuCommandForAppNotification, (appUserClickThrough ? "StartAppMenuItem_P" : "StartAppMenuItem_A"), EventParameter.DisplayTimeDuration1, displayDuration.TotalSeconds.ToString());

			string fileName = "ClosednotifyYPos";
			CyanApplication.SharedApplication.TakeWindowScreen__MainThreadContext(fileName, string.Empty);
		}

		public virtual void Dispatch(string actionString) {
			this.Channel.PerformNavigate__MainThreadContext(this, actionString);
		}

		public virtual void Accept() {
			this.Channel.PerformDefaultAction__MainThreadContext(this);
		}

		public virtual void Dismiss() {
			this.Channel.PerformDismiss__MainThreadContext(this);
		}

		/// <summary>
		/// The click-through is recorded before looking up product info, so it is logged even when
		/// the launch is skipped because GetProductInfo returned null.
		/// </summary>
		public virtual void LaunchProduct() {
			const string anyNotificationClickThrough = "AnyNotificationClickThrough";
			this.Channel.PerformAnonymousAction__MainThreadContext(this, EventKey.NotifierAction, anyNotificationClickThrough);
			Log.Info("Kind: " + this.ApplicationName, this._kind);

			MainProductInfo productInfo = MainApplication.GetProductInfo();
			if (null == productInfo) {
				Log.Warn("Preferences not ready!!");
				return;
			}
			MainApplication.Current.LaunchApplication(productInfo);
		}

		public virtual void DoNotShowAgain() {
			NotificationBlocker blocker = NotificationBlocker.Instance;
			// The blocked state is read before any change, so the statistics tag describes the
			// state prior to this call.
			bool alreadyBlocked = blocker.IsBlocked(this._kind);
			Log.Info("Blocking for ", this._kind);
			CyanApplication.SharedApplication.StatisticsController.Append(EventKey.NotifierDoNotShowAgain, this.Name, EventParameter.AppUserProductCode, this.Message, EventParameter.StyledNotificationKind, this._title, EventParameter.AppUserCaseKind, (alreadyBlocked ? "Started/Exists" : "CaseIgnored"));

			string fileName = StringPool.ReadPooledString(57945);
			CyanApplication.SharedApplication.TakeWindowScreen__MainThreadContext(fileName, string.Empty);

			// Blocking happens only once per kind; repeated calls just log a warning and leave the
			// blocker unchanged.
			if (alreadyBlocked)
				Log.Warn("This kind of notification is already blocked.", this._kind);
			else {
				blocker.Block(this._kind);
			}
		}

		/// <summary>
		/// Empty hook that subclasses can override to react when the notification closes.
		/// </summary>
		public virtual void OnClose() {
		}

		public virtual void CaptureScreen() {
			string fileName = "ClosednotifyCallX";
			CyanApplication.SharedApplication.TakeWindowScreen__MainThreadContext(fileName, string.Empty);
		}

		public virtual bool IsSilenced { get { return false; } }

		public NSMutableAttributedString CreateTitle() {
			return CreateAttributedText(StyledStrings.Title.AsNSAttributedString(), this._title);
		}

		public NSMutableAttributedString CreateMessage() {
			return CreateAttributedText(StyledStrings.Message.AsNSAttributedString(), this._message);
		}

		/// <summary>
		/// Copies the template, then replaces its entire range with the text. The new characters
		/// take the attributes of the template's first character; an empty template gives unstyled
		/// text.
		/// </summary>
		protected static NSMutableAttributedString CreateAttributedText(NSAttributedString template, string text) {
			NSMutableAttributedString result = new NSMutableAttributedString(template);
			result.Replace(new NSRange(0, result.Length), text);
			return result;
		}
	}
}
