// Stand-in for MonoMac (WebKit): WebView, a view that shows one page in its main frame. Nothing is drawn;
// the frame loads and parses the page and keeps its DOM and script objects for the console.
using System;
using System.Collections.Generic;
using System.Drawing;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace MonoMac.WebKit
{
    public delegate RectangleF WebViewGetRectangle(WebView sender);

    public delegate NSMenuItem[] WebViewGetContextMenuItems(WebView sender, NSDictionary forElement, NSMenuItem[] defaultMenuItems);

    [Register("WebView")]
    public class WebView : NSView
    {
        static readonly List<WeakReference> instances = new List<WeakReference>();

        readonly WebFrame mainFrame;

        public WebView()
        {
            mainFrame = new WebFrame(this);
            Track();
        }

        public WebView(IntPtr handle) : base(handle)
        {
            mainFrame = new WebFrame(this);
            Track();
        }

        void Track()
        {
            lock (instances)
            {
                instances.RemoveAll(w => !w.IsAlive);
                instances.Add(new WeakReference(this));
            }
            DomConsole.EnsureRegistered();
        }

        /// <summary>Every web view made so far and still alive (host hook for the console and the script bridge).</summary>
        public static WebView[] Instances
        {
            get
            {
                lock (instances)
                {
                    var list = new List<WebView>();
                    foreach (var w in instances)
                    {
                        var view = w.Target as WebView;
                        if (view != null)
                            list.Add(view);
                    }
                    return list.ToArray();
                }
            }
        }

        public WebFrame MainFrame { get { return mainFrame; } }

        public WebFrameLoadDelegate FrameLoadDelegate { get; set; }

        public bool DrawsBackground { get; set; }

        public WebViewGetRectangle UIGetFrame { get; set; }

        public WebViewGetContextMenuItems UIGetContextMenuItems { get; set; }

        public WebScriptObject WindowScriptObject { get { return mainFrame.WindowObject; } }

        public string MainFrameUrl { get { return mainFrame.Url; } }
    }
}
