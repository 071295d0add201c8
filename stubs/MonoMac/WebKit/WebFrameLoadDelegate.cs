// Stand-in for MonoMac (WebKit): the frame load delegate. The frame calls these as the page loads.
using System;
using MonoMac.Foundation;

namespace MonoMac.WebKit
{
    public class WebFrameLoadDelegate : NSObject
    {
        public WebFrameLoadDelegate() { }

        public WebFrameLoadDelegate(IntPtr handle) : base(handle) { }

        public virtual void FailedProvisionalLoad(WebView sender, NSError error, WebFrame forFrame) { }

        public virtual void ClearedWindowObject(WebView webView, WebScriptObject windowObject, WebFrame forFrame) { }

        public virtual void FinishedLoad(WebView sender, WebFrame forFrame) { }

        public virtual void FailedLoadWithError(WebView sender, NSError error, WebFrame forFrame) { }

        public virtual void WillPerformClientRedirect(WebView sender, NSUrl toUrl, double secondsDelay, NSDate fireDate, WebFrame forFrame) { }

        public virtual void WillCloseFrame(WebView sender, WebFrame forFrame) { }
    }
}
