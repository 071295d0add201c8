using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace Notifications
{
	/// <summary>
	/// The registered name must match the class name used in the XIB, or the view will not be
	/// instantiated from it.
	/// </summary>
	[Register ("WebNotifView")]
	sealed class WebNotifView : NSView
	{
		// Called when created from unmanaged code
		public WebNotifView (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public WebNotifView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
