// Stand-in for MonoMac (AppKit): responders, views, tracking areas, events, view controllers, boxes,
// scroll views. Views keep the geometry, hierarchy and state the code sets; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MonoMac.CoreAnimation;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public class NSResponder : NSObject
    {
        public NSResponder() { }
        public NSResponder(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSResponder(NSCoder coder) : base(coder) { }

        NSResponder nextResponder;

        // The responder chain: a view's next responder is its view controller, else its superview.
        public virtual NSResponder NextResponder
        {
            get { return nextResponder; }
            set { nextResponder = value; }
        }

        // Unhandled events go up the responder chain, as NSResponder does.
        public virtual void MouseDown(NSEvent theEvent)
        {
            if (NextResponder != null)
                NextResponder.MouseDown(theEvent);
        }

        public virtual void MouseEntered(NSEvent theEvent)
        {
            if (NextResponder != null)
                NextResponder.MouseEntered(theEvent);
        }

        public virtual void MouseExited(NSEvent theEvent)
        {
            if (NextResponder != null)
                NextResponder.MouseExited(theEvent);
        }
    }

    public class NSEvent : NSObject
    {
        public NSEvent(NSEventType type)
        {
            Type = type;
        }

        public NSEventType Type { get; private set; }
    }

    public class NSTrackingArea : NSObject
    {
        public NSTrackingArea(RectangleF rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary userInfo)
        {
            Rect = rect;
            Options = options;
            Owner = owner;
            UserInfo = userInfo;
        }

        public RectangleF Rect { get; private set; }
        public NSTrackingAreaOptions Options { get; private set; }
        public NSObject Owner { get; private set; }
        public NSDictionary UserInfo { get; private set; }
    }

    public class NSView : NSResponder
    {
        readonly List<NSView> subviews = new List<NSView>();
        readonly List<NSTrackingArea> trackingAreas = new List<NSTrackingArea>();
        RectangleF frame;
        NSWindow window;

        public NSView() { }
        public NSView(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSView(NSCoder coder) : base(coder) { }
        public NSView(RectangleF frameRect) { frame = frameRect; }

        // A new size resizes the subviews by their autoresizing masks, as AppKit does.
        public virtual RectangleF Frame
        {
            get { return frame; }
            set
            {
                var old = frame.Size;
                frame = value;
                if (old != value.Size && old != SizeF.Empty)
                {
                    foreach (var view in subviews.ToArray())
                        view.ResizeWithOldSuperviewSize(value.Width - old.Width, value.Height - old.Height);
                }
            }
        }

        void ResizeWithOldSuperviewSize(float dw, float dh)
        {
            var mask = AutoresizingMask;
            var f = Frame;
            // With WidthSizable set, the whole change goes to the width and the margin bits are
            // not used; AppKit shares the change among all the flexible parts of that dimension.
            // Heights below are handled the same way.
            if ((mask & NSViewResizingMask.WidthSizable) != 0)
                f.Width = Math.Max(0, f.Width + dw);
            else if ((mask & NSViewResizingMask.MinXMargin) != 0)
                f.X += (mask & NSViewResizingMask.MaxXMargin) != 0 ? dw / 2 : dw;
            if ((mask & NSViewResizingMask.HeightSizable) != 0)
                f.Height = Math.Max(0, f.Height + dh);
            else if ((mask & NSViewResizingMask.MinYMargin) != 0)
                f.Y += (mask & NSViewResizingMask.MaxYMargin) != 0 ? dh / 2 : dh;
            if (f != Frame)
                Frame = f;
        }

        /// <summary>
        /// Bounds has no setter in this stub and always equals the frame size at origin zero,
        /// whereas AppKit lets a view set its bounds apart from its frame.
        /// </summary>
        public virtual RectangleF Bounds
        {
            get { return new RectangleF(PointF.Empty, Frame.Size); }
        }

        public virtual void SetFrameSize(SizeF newSize)
        {
            Frame = new RectangleF(Frame.Location, newSize);
        }

        public virtual void SetFrameOrigin(PointF newOrigin)
        {
            Frame = new RectangleF(newOrigin, Frame.Size);
        }

        public virtual bool Hidden { get; set; }
        public virtual float AlphaValue { get; set; } = 1f;
        public virtual bool WantsLayer { get; set; }
        public virtual CALayer Layer { get; set; }
        public virtual NSViewResizingMask AutoresizingMask { get; set; }

        // Animations act at once: the animator proxy is the view itself.
        public virtual NSObject Animator { get { return this; } }

        public NSView Superview { get; private set; }

        internal NSViewController ViewController { get; set; }

        public override NSResponder NextResponder
        {
            get { return base.NextResponder ?? (NSResponder)ViewController ?? (NSResponder)Superview ?? Window; }
            set { base.NextResponder = value; }
        }

        public virtual NSWindow Window
        {
            get
            {
                for (NSView view = this; view != null; view = view.Superview)
                {
                    if (view.window != null)
                        return view.window;
                }
                return null;
            }
        }

        internal void SetWindow(NSWindow value)
        {
            window = value;
        }

        // Visible when neither the view nor any ancestor is hidden.
        public bool IsHiddenOrHasHiddenAncestor
        {
            get
            {
                for (NSView view = this; view != null; view = view.Superview)
                {
                    if (view.Hidden)
                        return true;
                }
                return false;
            }
        }

        public virtual NSView[] Subviews
        {
            get { return subviews.ToArray(); }
            set
            {
                foreach (var old in subviews.ToArray())
                    old.RemoveFromSuperview();
                if (value != null)
                {
                    foreach (var view in value)
                        AddSubview(view);
                }
            }
        }

        public virtual void AddSubview(NSView aView)
        {
            if (aView == null)
                throw new ArgumentNullException("aView");
            aView.RemoveFromSuperview();
            subviews.Add(aView);
            aView.Superview = this;
            aView.ViewDidMoveToSuperview();
        }

        public virtual void RemoveFromSuperview()
        {
            if (Superview == null)
                return;
            Superview.subviews.Remove(this);
            Superview = null;
            ViewDidMoveToSuperview();
        }

        public virtual void AddTrackingArea(NSTrackingArea trackingArea)
        {
            trackingAreas.Add(trackingArea);
        }

        public virtual void RemoveTrackingArea(NSTrackingArea trackingArea)
        {
            trackingAreas.Remove(trackingArea);
        }

        public virtual NSTrackingArea[] TrackingAreas()
        {
            return trackingAreas.ToArray();
        }

        public virtual void ViewWillDraw() { }

        public virtual void ViewDidMoveToSuperview() { }

        /// <summary>
        /// This stub gives back the current frame size, whereas AppKit works out the fitting size
        /// from the view's constraints.
        /// </summary>
        public virtual SizeF FittingSize
        {
            get { return Frame.Size; }
        }

        // All views below this one, depth first, in subview order.
        internal IEnumerable<NSView> Descendants()
        {
            foreach (var child in subviews.ToArray())
            {
                yield return child;
                foreach (var below in child.Descendants())
                    yield return below;
            }
        }
    }

    public class NSBox : NSView
    {
        public NSBox() { }
        public NSBox(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSBox(NSCoder coder) : base(coder) { }

        public string Title { get; set; } = string.Empty;
    }

    public class NSClipView : NSView
    {
        public NSClipView() { }
        public NSClipView(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSClipView(NSCoder coder) : base(coder) { }

        public NSView DocumentView
        {
            get { return Subviews.FirstOrDefault(); }
            set { Subviews = value == null ? new NSView[0] : new[] { value }; }
        }
    }

    public class NSScrollView : NSView
    {
        readonly NSClipView contentView = new NSClipView();

        public NSScrollView()
        {
            base.AddSubview(contentView);
        }

        public NSScrollView(IntPtr handle) : base(handle)
        {
            base.AddSubview(contentView);
        }

        [Export("initWithCoder:")]
        public NSScrollView(NSCoder coder) : base(coder)
        {
            base.AddSubview(contentView);
        }

        public NSClipView ContentView { get { return contentView; } }

        public NSView DocumentView
        {
            get { return contentView.DocumentView; }
            set { contentView.DocumentView = value; }
        }

        public override RectangleF Frame
        {
            get { return base.Frame; }
            set
            {
                base.Frame = value;
                contentView.Frame = new RectangleF(PointF.Empty, value.Size);
            }
        }

    }

    public class NSViewController : NSResponder
    {
        readonly string nibName;
        NSView view;
        bool loading;

        public NSViewController() { }
        public NSViewController(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSViewController(NSCoder coder) : base(coder) { }

        public NSViewController(string nibNameOrNull, NSBundle nibBundleOrNull)
        {
            nibName = nibNameOrNull;
        }


        // Loaded on first use, from the nib the controller was made with.
        public virtual NSView View
        {
            get
            {
                if (view == null && !loading)
                {
                    loading = true;
                    try
                    {
                        LoadView();
                    }
                    finally
                    {
                        loading = false;
                    }
                    if (view != null)
                        ViewDidLoad();
                }
                return view;
            }
            set
            {
                if (view != null && view.ViewController == this)
                    view.ViewController = null;
                view = value;
                if (view != null)
                    view.ViewController = this;
            }
        }

        // After its view, the controller passes events on to the view's superview.
        public override NSResponder NextResponder
        {
            get { return base.NextResponder ?? (view != null ? (NSResponder)view.Superview ?? view.Window : null); }
            set { base.NextResponder = value; }
        }

        public virtual void LoadView()
        {
            Host.NibLoader.Load(nibName, this);
        }

        public virtual void ViewDidLoad() { }
    }
}
