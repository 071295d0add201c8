// Stand-in for MonoMac (WebKit): the view of a frame; only its scrolling flag is kept.
using MonoMac.Foundation;

namespace MonoMac.WebKit
{
    public class WebFrameView : NSObject
    {
        public WebFrameView()
        {
            AllowsScrolling = true;
        }

        public bool AllowsScrolling { get; set; }
    }
}
