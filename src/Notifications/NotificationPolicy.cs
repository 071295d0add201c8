/*
 * Defines the contract for notification display policies (querying, closing, showing and
 * scheduling) and provides a shared Disabled policy that refuses everything.
 */
namespace Notifications {
	using System;

	internal abstract class NotificationPolicy {

		/// <summary>
		/// Static and shared by all policies; PopupPolicy's constructor sets it, and TryDisplay
		/// logs uptime relative to it.
		/// </summary>
		public static DateTime StartedAt;

		public abstract bool IsDisplaying(Notification notification = null);
		public abstract bool CanClose(Notification notification);
		public abstract bool TryDisplay(Notification notification, ExtraInfo extraInfo);
		public abstract bool ScheduleDisplay(Notification notification);

		protected NotificationPolicy() {
		}

		public static readonly NotificationPolicy Disabled = new DisabledPolicy();

		/// <summary>
		/// Every member returns false, so nothing is ever shown, closed or scheduled.
		/// </summary>
		private sealed class DisabledPolicy : NotificationPolicy {

			public DisabledPolicy() {
			}

			public override bool IsDisplaying(Notification notification = null) {
				return false;
			}
			public override bool CanClose(Notification notification) {
				return false;
			}
			public override bool TryDisplay(Notification notification, ExtraInfo extraInfo) {
				return false;
			}
			public override bool ScheduleDisplay(Notification notification) {
				return false;
			}
		}
	}
}
