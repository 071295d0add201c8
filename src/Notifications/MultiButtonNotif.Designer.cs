// WARNING
//
// This file has been generated automatically by MonoDevelop to store outlets and
// actions made in the UI designer. If it is removed, they will be lost.
// Manual changes to this file may not be handled correctly.
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace Notifications
{
	[Register ("MultiButtonNotif")]
	internal class MultiButtonNotif
	{
		[Outlet]
		MonoMac.AppKit.NSButton _closeButtonOutlet { get; set; }

		[Outlet]
		MonoMac.AppKit.NSImageView _imageIconOutlet { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField _messageLabelOutlet { get; set; }

		[Outlet]
		MonoMac.AppKit.NSButton _secondSubmitButtonOutlet { get; set; }

		[Outlet]
		MonoMac.AppKit.NSButton _submitButtonOutlet { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField _titleLabelOutlet { get; set; }


		#region Destroy
		void Destroy(){
			if (_titleLabelOutlet != null) {
				_titleLabelOutlet.Dispose ();
				_titleLabelOutlet = null;
			}

			if (_closeButtonOutlet != null) {
				_closeButtonOutlet.Dispose ();
				_closeButtonOutlet = null;
			}

			if (_imageIconOutlet != null) {
				_imageIconOutlet.Dispose ();
				_imageIconOutlet = null;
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
		}
		#endregion
	}
}
