// Replacement for the maker's library (Util.MonoMac.WebKit): the frame load delegate base the program
// derives from. The callbacks the program overrides (FinishedLoad, ClearedWindowObject,
// FailedLoadWithError, FailedProvisionalLoad, WillCloseFrame, WillPerformClientRedirect) are the virtual
// ones of MonoMac.WebKit.WebFrameLoadDelegate, which the web view's frame calls as a page loads.
using MonoMac.WebKit;

namespace Util.MonoMac.WebKit
{
    public class CNWebFrameLoadDelegate : WebFrameLoadDelegate
    {
        public CNWebFrameLoadDelegate()
        {
        }
    }
}
