// Stand-in for MonoMac (AppKit): windows, panels and window controllers. A window keeps its frame,
// title, content view and flags; showing or hiding one prints a line on the console (Host.HostConsole).
// Window events are raised with an NSNotification as the sender whose Object is the window, as MonoMac does.
using System;
using System.Drawing;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public class NSWindow : NSResponder
    {
        static int lastWindowNumber;
        RectangleF frame = new RectangleF(0, 0, 480, 360);
        NSView contentView;
        string title = string.Empty;
        float alphaValue = 1f;
        bool seen;

        public NSWindow()
        {
            Initialize();
        }

        public NSWindow(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public NSWindow(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
            if (contentView == null)
                ContentView = new NSView(new RectangleF(PointF.Empty, frame.Size));
            NSApplication.RegisterWindow(this);
        }

        public event EventHandler WillClose;
        public event EventHandler DidMoved;
        public event EventHandler DidResize;
        public event EventHandler DidBecomeMain;
        public event EventHandler DidMiniaturize;
        public event EventHandler DidDeminiaturize;
        public event EventHandler DidEnterFullScreen;
        public event EventHandler DidExitFullScreen;

        public virtual string Title
        {
            get { return title; }
            set { title = value ?? string.Empty; }
        }

        public virtual RectangleF Frame
        {
            get { return frame; }
        }

        public virtual NSView ContentView
        {
            get { return contentView; }
            set
            {
                if (contentView != null)
                    contentView.SetWindow(null);
                contentView = value;
                if (contentView != null)
                {
                    contentView.RemoveFromSuperview();
                    contentView.SetWindow(this);
                    contentView.Frame = new RectangleF(PointF.Empty, frame.Size);
                }
            }
        }

        public virtual NSWindowStyle StyleMask { get; set; } = NSWindowStyle.Titled | NSWindowStyle.Closable;
        public virtual NSWindowLevel Level { get; set; }
        public virtual bool IsOpaque { get; set; } = true;
        public virtual NSColor BackgroundColor { get; set; }
        // A window is seen (and printed as shown) while it is ordered in and not fully transparent.
        public virtual float AlphaValue
        {
            get { return alphaValue; }
            set
            {
                alphaValue = value;
                UpdateSeen();
            }
        }

        public virtual bool AcceptsMouseMovedEvents { get; set; }
        public virtual NSWindowController WindowController { get; set; }

        bool orderedIn;

        // Ordered in and not miniaturized, as AppKit answers.
        public bool IsVisible { get { return orderedIn && !IsMiniaturized; } }
        public bool IsMiniaturized { get; private set; }

        // Assigned when the window is first put on screen, as the window server does.
        public int WindowNumber { get; private set; }

        public virtual bool CanBecomeKeyWindow
        {
            get { return (StyleMask & NSWindowStyle.Titled) != 0; }
        }

        public virtual bool CanBecomeMainWindow
        {
            get { return (StyleMask & NSWindowStyle.Titled) != 0; }
        }

        // Animations act at once: the animator proxy is the window itself.
        public virtual NSObject Animator { get { return this; } }

        /// <summary>
        /// The display argument is ignored because nothing is drawn, whereas AppKit redraws the
        /// window when it is true.
        /// </summary>
        public virtual void SetFrame(RectangleF frameRect, bool display)
        {
            var old = frame;
            frame = frameRect;
            if (contentView != null)
                contentView.Frame = new RectangleF(PointF.Empty, frameRect.Size);
            if (old.Location != frameRect.Location)
                Raise(DidMoved);
            if (old.Size != frameRect.Size)
                Raise(DidResize);
        }

        public virtual void MakeKeyAndOrderFront(NSObject sender)
        {
            OrderFront(sender);
            MakeKeyWindow();
            if (CanBecomeMainWindow)
                MakeMainWindow();
        }

        public virtual void OrderFront(NSObject sender)
        {
            if (orderedIn)
                return;
            orderedIn = true;
            if (WindowNumber == 0)
                WindowNumber = ++lastWindowNumber;
            NSApplication.SetOnScreen(this, true);
            UpdateSeen();
        }

        public virtual void MakeKeyWindow()
        {
            var app = NSApplication.SharedApplication;
            if (app.KeyWindow == this || !CanBecomeKeyWindow)
                return;
            app.KeyWindow = this;
        }

        public virtual void MakeMainWindow()
        {
            var app = NSApplication.SharedApplication;
            if (app.MainWindow == this || !CanBecomeMainWindow)
                return;
            app.MainWindow = this;
            Raise(DidBecomeMain);
        }

        public virtual void OrderOut(NSObject sender)
        {
            if (!orderedIn)
                return;
            orderedIn = false;
            IsMiniaturized = false;
            var app = NSApplication.SharedApplication;
            if (app.KeyWindow == this)
                app.KeyWindow = null;
            if (app.MainWindow == this)
                app.MainWindow = null;
            NSApplication.SetOnScreen(this, false);
            UpdateSeen();
        }

        public virtual void Close()
        {
            Raise(WillClose);
            OrderOut(this);
        }

        /// <summary>
        /// Only the Closable style bit is checked. AppKit's performClose: also asks the delegate's
        /// windowShouldClose: and beeps when the window can't close; this stub does neither.
        /// </summary>
        public virtual void PerformClose(NSObject sender)
        {
            if ((StyleMask & NSWindowStyle.Closable) != 0)
                Close();
        }

        public virtual void Miniaturize(NSObject sender)
        {
            if (IsMiniaturized)
                return;
            IsMiniaturized = true;
            UpdateSeen();
            Raise(DidMiniaturize);
        }

        public virtual void Deminiaturize(NSObject sender)
        {
            if (!IsMiniaturized)
                return;
            IsMiniaturized = false;
            UpdateSeen();
            Raise(DidDeminiaturize);
        }

        public bool IsFullScreen { get { return (StyleMask & NSWindowStyle.FullScreenWindow) != 0; } }

        /// <summary>
        /// The style flips and the event is raised at once, whereas AppKit animates into or out of
        /// full screen and posts the notification when that is done.
        /// </summary>
        public virtual void ToggleFullScreen(NSObject sender)
        {
            StyleMask ^= NSWindowStyle.FullScreenWindow;
            Raise(IsFullScreen ? DidEnterFullScreen : DidExitFullScreen);
        }

        void UpdateSeen()
        {
            bool now = IsVisible && alphaValue > 0;
            if (now == seen)
                return;
            seen = now;
            if (now)
                Host.HostConsole.WindowShown(this);
            else
                Host.HostConsole.WindowHidden(this);
        }

        void Raise(EventHandler handler)
        {
            if (handler != null)
                handler(new NSNotification(string.Empty, this), EventArgs.Empty);
        }
    }

    public class NSPanel : NSWindow
    {
        public NSPanel() { }
        public NSPanel(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSPanel(NSCoder coder) : base(coder) { }

        public override bool CanBecomeMainWindow
        {
            get { return false; }
        }
    }

    public class NSWindowController : NSResponder
    {
        readonly string windowNibName;
        NSWindow window;
        bool loading;

        public NSWindowController() { }
        public NSWindowController(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSWindowController(NSCoder coder) : base(coder) { }

        public NSWindowController(string windowNibName)
        {
            this.windowNibName = windowNibName;
        }

        public bool IsWindowLoaded { get { return window != null; } }

        // Loaded on first use, from the nib the controller was made with; then WindowDidLoad.
        public virtual NSWindow Window
        {
            get
            {
                if (window == null && !loading && windowNibName != null)
                {
                    loading = true;
                    try
                    {
                        Host.NibLoader.Load(windowNibName, this);
                    }
                    finally
                    {
                        loading = false;
                    }
                    if (window != null)
                        WindowDidLoad();
                }
                return window;
            }
            set
            {
                if (window != null && window.WindowController == this)
                    window.WindowController = null;
                window = value;
                if (window != null)
                    window.WindowController = this;
            }
        }

        public virtual void WindowDidLoad() { }

        public virtual void ShowWindow(NSObject sender)
        {
            var w = Window;
            if (w != null)
                w.MakeKeyAndOrderFront(sender);
        }
    }
}
