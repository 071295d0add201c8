/*
 * Drives a notification panel view that has no fixed image. The constructor rejects notifications
 * that lack any of the four button texts. ViewDidLoad caches the view's controls, wires the button
 * handlers and makes the close and "don't show again" buttons transparent. BindModel sizes the
 * view, then fills in the titles and colors. When the mouse enters, those two buttons fade in over
 * 0.2 seconds and the parent panel's border widens. When it exits, they fade out and the border
 * narrows again.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;
using Util;
using Util.MonoMac.AppKit;
using Util.ResourceManagement;

namespace Notifications
{
	[Register("MultiButtonNotifNoImageController")]
	internal sealed class MultiButtonNotifNoImageController : NotificationContentController
	{
		#region Private Members
		private Notification _notification;

		private NotificationPanel _parentWindow;
		private NSButton _launchButton;
		private NSButton _doNotShowAgainButton;
		private NSButton _closeButton;
		private NSTextField _messageLabel;
		private NSTextField _titleLabel;

		public MultiButtonNotifNoImageController(Notification notification)
			: base("MultiButtonNotifNoImage", notification.WaitBeforeClose) {
			// All four button texts must be non-null, because SetData passes them to
			// ApplyButtonTitle.
			Check.ArgumentNotNullAndValid(notification, "notification", x => IsValid(x));
			this._notification = notification;
		}
		#endregion


		#region Properties
		public MultiButtonNotifNoImage TypedView {
			get { return (MultiButtonNotifNoImage)base.View; }
		}
		#endregion

		#region Event Handlers
		#region Overrides
		public override void ViewDidLoad() {
			var view = TypedView;

			// The three buttons are wired to handlers whose names differ from the buttons': the
			// launch button raises Shown, and "don't show again" raises Dismissed.
			_launchButton = view.PrimaryButton;
			if (_launchButton != null)
				_launchButton.Activated += (sender, e) => OnShown();

			_doNotShowAgainButton = view.DoNotShowAgainButton;
			if (_doNotShowAgainButton != null)
				_doNotShowAgainButton.Activated += (sender, e) => OnDismissed();

			_messageLabel = view.MessageLabel;
			_titleLabel = view.TitleLabel;
			_closeButton = view.CloseButton;
			// This outlet is wired with no null check, so the view must always supply
			// CloseButton.
			_closeButton.Activated += (sender, e) => OnPrimaryActivated();

			Configure(_notification);
			// The buttons start fully transparent without animation. _parentWindow is still null
			// at this point, so the border is left unchanged until FindParentWindow has run.
			Animate_CloseSubmitAlpha(false);
			FindParentWindow();

			base.ViewDidLoad();
		}

		

		public override void MouseEntered(NSEvent theEvent) {
			base.MouseEntered(theEvent);
			Animate_CloseSubmitAlpha();
		}

		public override void MouseExited(NSEvent theEvent) {
			base.MouseExited(theEvent);
			Animate_CloseSubmitAlpha(false);
		}
		#endregion


		protected override void OnShown() {
			// The panel launches the product when Shown is raised.
			base.OnShown();
		}

		/// <summary>
		/// The base handler runs first, and only then is DoNotShowAgain called on the notification.
		/// </summary>
		protected override void OnDismissed() {
			base.OnDismissed();
			_notification.DoNotShowAgain();
		}

		protected override void BindModel(Notification notification) {
			Check.ArgumentNotNull(notification, "notification");
			this._notification = notification;

			// Sizing comes before SetData, which only sets button titles, label text and colors.
			SetViewSizeFromNotifier();
			SetData();
		}

		private void SetViewSizeFromNotifier() {
			TypedView.BindModel(_notification);
		}

		private void SetData() {
			ApplyButtonTitle(_launchButton, _notification.ShowsInPanel, _notification.LaunchOutText, _notification.LaunchOverText);
			ApplyButtonTitle(_doNotShowAgainButton, _notification.HasCloseButton, _notification.DoNotShowAgainOutText, _notification.DoNotShowAgainOverText);

			// The message label receives Message and the title label receives Title.
			SetLabelText(_messageLabel, StringPool.ReadPooledString(6151), _notification.Message, TrayAgent.Colors.MessageText.AsNSColor());
			SetLabelText(_titleLabel, StringPool.ReadPooledString(6176), _notification.Title, TrayAgent.Colors.MessageTitle.AsNSColor());
		}
		#endregion

		#region Private Methods
		private static bool IsValid(Notification notification) {
			return notification.DoNotShowAgainOverText != null &&
					notification.DoNotShowAgainOutText != null &&
					notification.LaunchOutText != null &&
					notification.LaunchOverText != null;
		}

		/// <summary>
		/// With animation, each button's alpha is set through its Animator inside a 0.2-second
		/// animation group. Without it, the alpha is set at once. Every Animator must cast to
		/// HoverButton, or the cast throws.
		/// </summary>
		private static void AnimateAlpha(bool animated, bool visible, params NSButton[] buttons) {
			float alpha = visible ? 1.0f : 0f;
			if (animated) {
				using (new CNAnimationContextGrouper(0.2f)) {
					foreach (var button in buttons) {
						var animator = (HoverButton)button.Animator;

						animator.AlphaValue = alpha;
					}
				}
			} else {
				foreach (var button in buttons)
					button.AlphaValue = alpha;
			}
		}

		/// <summary>
		/// On mouse entry the buttons always animate to opaque. If the notification is not enabled,
		/// the close button is hidden instead and no alpha changes. In both cases the border is
		/// widened afterward.
		/// </summary>
		private void Animate_CloseSubmitAlpha() {
			if (_notification.IsEnabled)
				AnimateAlpha(true, true, _closeButton, _doNotShowAgainButton);
			else
				_closeButton.Hidden = true;

			OnMouseEntered();
		}

		/// <summary>
		/// On mouse exit the buttons fade to transparent, with or without animation as the caller
		/// asks. The disabled case and the border change work as on entry.
		/// </summary>
		private void Animate_CloseSubmitAlpha(bool animated) {
			if (_notification.IsEnabled)
				AnimateAlpha(animated, /*revert*/false, _closeButton, _doNotShowAgainButton);
			else
				_closeButton.Hidden = true;

			OnMouseExited();
		}

		/// <summary>
		/// Scans every application window and keeps the last NotificationPanel it finds. If there
		/// is none, _parentWindow stays null and both border methods do nothing.
		/// </summary>
		private void FindParentWindow() {
			var windows = NSApplication.SharedApplication.Windows;
			foreach (var window in windows) {
				var possibleParent = window as NotificationPanel;
				if (possibleParent != null)
					this._parentWindow = possibleParent;
			}
		}

		private void OnMouseExited() {
			if (_parentWindow != null)
				_parentWindow.ContentView.Layer.BorderWidth = TrayAgent.Floats.BorderWidthMouseOut.AsFloat();
		}

		private void OnMouseEntered() {
			if (_parentWindow != null)
				_parentWindow.ContentView.Layer.BorderWidth = TrayAgent.Floats.BorderWidthMouseInside.AsFloat();
		}
		#endregion
	}
}
