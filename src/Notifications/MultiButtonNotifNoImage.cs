/*
 * Sizes and lays out a notification view with a title and a message, and shows the icon only for
 * urgent notifications. The base class reaches the outlets through the overridden properties.
 * BindModel first sizes both labels and the whole view from the notification's measured sizes. For
 * urgent notifications it then places the title to the right of the icon and resizes the view
 * again, so that second size replaces the first.
 */
using System;
using System.Drawing;
using MonoMac.AppKit;
using MonoMac.Foundation;
using Util.ResourceManagement;

namespace Notifications
{
	internal sealed partial class MultiButtonNotifNoImage : NotificationPanelBase
	{
		#region Constructors
		public MultiButtonNotifNoImage(IntPtr handle) : base(handle) { }

		[Export("initWithCoder:")]
		public MultiButtonNotifNoImage(NSCoder coder) : base(coder) { }
		#endregion

		#region Overrides
		public override NSButton PrimaryButton { get { return _submitButtonOutlet; } }

		public override NSButton DoNotShowAgainButton { get { return _secondSubmitButtonOutlet; } }

		public override NSButton CloseButton { get { return _closeButtonOutlet; } }

		public override NSTextField TitleLabel { get { return _titleLabelOutlet; } }

		public override NSTextField MessageLabel { get { return _messageLabelOutlet; } }

		public override NSImageView Icon { get { return _imageViewOutlet; } }
		#endregion
		
		#region Methods
		/// <summary>
		/// Order matters here: SetImageViewData reads Frame.Height, and that height is set by
		/// SetMessageAndTitleSizes.
		/// </summary>
		public void BindModel(Notification notification) {
			
			SetMessageAndTitleSizes(notification);
			_imageViewOutlet.Enabled = notification.IsUrgent;
			_imageViewOutlet.Hidden = !notification.IsUrgent;
			

			if (notification.IsUrgent)
				SetImageViewData(notification);
		}

		private void SetImageViewData(Notification notification) {
			_imageViewOutlet.Image = notification.Icon;

			var titleFrame = _titleLabelOutlet.Frame;
			// Centres the title on the view's height, then moves it 10 points down the y axis; for
			// example, a 120-high view and a 20-high title give 60 - 10 - 10 = 40.
			var newTitleY = Frame.Height / 2 - titleFrame.Height / 2 - 10;

			var newTitlePoint =
				new PointF(_imageViewOutlet.Frame.X + _imageViewOutlet.Frame.Width + TrayAgent.Floats.MessageHorizontalMarginWithImage.AsFloat(), newTitleY);
			_titleLabelOutlet.SetFrameOrigin(newTitlePoint);

			// The width covers the icon's x offset, the icon, the title and 20 points. The height
			// is twice the title height and ignores the message height used earlier.
			var width = _titleLabelOutlet.Frame.Width + _imageViewOutlet.Frame.X + _imageViewOutlet.Frame.Width + 20;
			var height = _titleLabelOutlet.Frame.Height * 2;

			SetFrameSize(new SizeF(width, height));
		}

		private void SetMessageAndTitleSizes(Notification notification) {
			_messageLabelOutlet.SetFrameSize(notification.MessageSize);
			_titleLabelOutlet.SetFrameSize(notification.TitleSize);
			// Adds 60 points of vertical padding to the two label heights; for example, 40 + 20
			// gives 120.
			var height = (_messageLabelOutlet.Frame.Height + _titleLabelOutlet.Frame.Height) + 60;

			var width = _messageLabelOutlet.Frame.Width;
			SetFrameSize(new SizeF(width + TrayAgent.Floats.MessageMargin.AsFloat(), height));
		}
		#endregion
	}
}
