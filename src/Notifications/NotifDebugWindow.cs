using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace Notifications
{
    [Register("DbgNotifs_Window")]
	public class NotifDebugWindow : NSWindow
	{
		#region Constructors
		
		// Called when created from unmanaged code
		public NotifDebugWindow (IntPtr handle) : base(handle)
		{
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public NotifDebugWindow (NSCoder coder) : base(coder)
		{
			Initialize();
		}
        #endregion

        private static void Initialize ()
        {
        }

        void ReleaseDesignerOutlets ()
        {
        }
    }
}
