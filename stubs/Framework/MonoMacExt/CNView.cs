// Replacement for the maker's library (Util.MonoMac.AppKit): the view base class the program's nib views
// derive from; MonoMac's NSView with the constructors the nib loader uses.
using System;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace Util.MonoMac.AppKit
{
    public class CNView : NSView
    {
        public CNView(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public CNView(NSCoder coder) : base(coder)
        {
        }
    }
}
