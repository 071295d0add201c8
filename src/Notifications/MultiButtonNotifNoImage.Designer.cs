// WARNING
//
// This file has been generated automatically by MonoDevelop to store outlets and
// actions made in the UI designer. If it is removed, they will be lost.
// Manual changes to this file may not be handled correctly.
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace Notifications
{
	[Register ("MultiButtonNotifNoImage")]
	partial class MultiButtonNotifNoImage
	{
		[Outlet]
		HoverButton _closeButtonOutlet { get; set; }

		[Outlet]
		MonoMac.AppKit.NSImageView _imageViewOutlet { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField _messageLabelOutlet { get; set; }

		[Outlet]
		HoverButton _secondSubmitButtonOutlet { get; set; }

		[Outlet]
		HoverButton _submitButtonOutlet { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField _titleLabelOutlet { get; set; }
		
		#region Destroy
		void Destroy(){
			if (_closeButtonOutlet != null) {
				_closeButtonOutlet.Dispose ();
				_closeButtonOutlet = null;
			}

			if (_messageLabelOutlet != null) {
				_messageLabelOutlet.Dispose ();
				_messageLabelOutlet = null;
			}

			if (_secondSubmitButtonOutlet != null) {
				_secondSubmitButtonOutlet.Dispose ();
				_secondSubmitButtonOutlet = null;
			}

			if (_submitButtonOutlet != null) {
				_submitButtonOutlet.Dispose ();
				_submitButtonOutlet = null;
			}

			if (_titleLabelOutlet != null) {
				_titleLabelOutlet.Dispose ();
				_titleLabelOutlet = null;
			}

			if (_imageViewOutlet != null) {
				_imageViewOutlet.Dispose ();
				_imageViewOutlet = null;
			}
		}
		#endregion
	}
}
