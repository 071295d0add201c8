// Replacement for the maker's library (Util.MonoMac.AppKit): the view controller base class of the
// program. The view comes from the nib named at construction (loaded on first use of View); then the
// virtual ViewDidLoad runs. The mouse handlers (MouseEntered, MouseExited, MouseDown, ...) are the virtual
// ones of NSResponder, called for the tracking areas the controller owns.
using MonoMac.AppKit;

namespace Util.MonoMac.AppKit
{
    public class CNViewController : NSViewController
    {
        public CNViewController()
        {
        }

        public CNViewController(string nibName) : base(nibName, null)
        {
        }
    }
}
