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
		private Notification _multiButtonNotifier;

		private NotificationPanel _parentWindow;
		private NSButton _submitButtonOutlet;
		private NSButton _secondSubmitButtonOutlet;
		private NSButton _closeButtonOutlet;
		private NSTextField _titleLabelOutlet;
		private NSTextField _messageLabelOutlet;

		public MultiButtonNotifNoImageController(Notification multiButtonNotifier)
			: base("MultiButtonNotifNoImage", multiButtonNotifier.WaitBeforeClose) {
			// Requires all four button texts to be non-null. The base constructor reads
			// WaitBeforeClose before this check runs.
			Check.ArgumentNotNullAndValid(multiButtonNotifier, "multiButtonNotifier", x => IsValid(x));
			this._multiButtonNotifier = multiButtonNotifier;
		}
		#endregion


		#region Properties
		public MultiButtonNotifNoImage NotificationView {
			get { return (MultiButtonNotifNoImage)base.View; }
		}
		#endregion

		#region Event Handlers
		#region Overrides
		public override void ViewDidLoad() {
			var notifierView = NotificationView;

			// The three buttons are wired to handlers whose names differ from the outlets:
			// PrimaryButton launches the product, and CloseButton is "don't show again".
			_submitButtonOutlet = notifierView.PrimaryButton;
			if (_submitButtonOutlet != null)
				_submitButtonOutlet.Activated += (sender, e) => OnShown();

			_secondSubmitButtonOutlet = notifierView.CloseButton;
			if (_secondSubmitButtonOutlet != null)
				_secondSubmitButtonOutlet.Activated += (sender, e) => OnDismissed();

			_titleLabelOutlet = notifierView.TitleLabel;
			_messageLabelOutlet = notifierView.DetailLabel;
			_closeButtonOutlet = notifierView.SecondaryButton;
			// This outlet is wired with no null check, so the view must always supply
			// SecondaryButton.
			_closeButtonOutlet.Activated += (sender, e) => OnPrimaryActivated();

			// Starts with the buttons faded out. _parentWindow is still unset at this point, so
			// the first border change is skipped.
			Configure(_multiButtonNotifier);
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

		protected override void OnDismissed() {
			base.OnDismissed();
			_multiButtonNotifier.DoNotShowAgain();
		}

		/// <summary>
		/// SetData depends on ViewDidLoad having already fetched the outlets, and writes into them.
		/// </summary>
		protected override void BindModel(Notification multiButtonNotifier) {
			Check.ArgumentNotNull(multiButtonNotifier, "multiButtonNotifier");
			this._multiButtonNotifier = multiButtonNotifier;

			SetViewSizeFromNotifier();
			SetData();
		}

		private void SetViewSizeFromNotifier() {
			NotificationView.BindModel(_multiButtonNotifier);
		}

		private void SetData() {
			// The hover text is shown on mouse-over and the "out" text otherwise. The flag decides
			// whether the title is applied at all.
			ApplyButtonTitle(_submitButtonOutlet, _multiButtonNotifier.ShowsInPanel, _multiButtonNotifier.LaunchOutText, _multiButtonNotifier.LaunchOverText);
			ApplyButtonTitle(_secondSubmitButtonOutlet, _multiButtonNotifier.HasCloseButton, _multiButtonNotifier.DoNotShowAgainOutText, _multiButtonNotifier.DoNotShowAgainOverText);

			// The title label receives Message and the detail label receives Title.
			SetLabelText(_titleLabelOutlet, StringPool.ReadPooledString(6151), _multiButtonNotifier.Message, TrayAgent.Colors.MessageText.AsNSColor());
			SetLabelText(_messageLabelOutlet, StringPool.ReadPooledString(6176), _multiButtonNotifier.Title, TrayAgent.Colors.MessageTitle.AsNSColor());
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Only the four button texts are checked; Message and Title may be null.
		/// </summary>
		private static bool IsValid(Notification notification) {
			return notification.DoNotShowAgainOverText != null &&
					notification.DoNotShowAgainOutText != null &&
					notification.LaunchOutText != null &&
					notification.LaunchOverText != null;
		}

		private static void AnimateAlpha(bool animated, bool visible, params NSButton[] args) {
			float alpha = visible ? 1.0f : 0f;
			if (animated) {
				// Groups the changes into a 0.2 s animation. The cast requires every button's
				// animator to be a HoverButton, or it throws.
				using (new CNAnimationContextGrouper(0.2f)) {
					foreach (var button in args) {
						var animator = (HoverButton)button.Animator;

						animator.AlphaValue = alpha;
					}
				}
			} else {
				foreach (var button in args)
					button.AlphaValue = alpha;
			}
		}

		private void Animate_CloseSubmitAlpha() {
			// When disabled, the close button is hidden instead of faded, and the second button is
			// left untouched.
			if (_multiButtonNotifier.IsEnabled)
				AnimateAlpha(true, true, _closeButtonOutlet, _secondSubmitButtonOutlet);
			else
				_closeButtonOutlet.Hidden = true;

			OnMouseEntered();
		}

		private void Animate_CloseSubmitAlpha(bool animated) {
			if (_multiButtonNotifier.IsEnabled)
				AnimateAlpha(animated, /*revert*/false, _closeButtonOutlet, _secondSubmitButtonOutlet);
			else
				_closeButtonOutlet.Hidden = true;

			OnMouseExited();
		}

		/// <summary>
		/// If several NotificationPanel windows exist, the last one listed wins. If there are none,
		/// the field stays null and border updates are skipped.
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
