/*
 * Builds a small row view for one channel. The controller loads its view from a nib, and in
 * AwakeFromNib lays out a non-editable label with the channel's name followed by a button, then
 * sizes the view to fit both. Pressing the button runs the channel's click action on a background
 * task. The registered view class lets the nib create the right view type, and Width and Height
 * report the computed size.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using MonoMac.AppKit;
using MonoMac.Foundation;
using TrayAgent;
using Util.Statistics;

namespace Notifications
{
    [Register("DbgNotif_ItemView")]
    public class NotificationItemView : NSView
    {
        public NotificationItemView() {}

        public NotificationItemView(IntPtr handle) : base(handle) {}

        [Export("initWithCoder:")]
        public NotificationItemView(NSCoder coder) : base(coder)
        {
        }
    }

    [Register("DbgNotif_ItemViewController")]
    public class NotificationItemViewController : NSViewController
    {
        /// <summary>
        /// Set only by the internal constructor. AwakeFromNib and the button handler dereference
        /// it, so instances made through the handle or coder constructors leave it null.
        /// </summary>
        ExtraInfo fChannel;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float width;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private float height;

        /// <summary>
        /// Horizontal gap before the label and between the label and the button; heightMargin only
        /// offsets the label vertically.
        /// </summary>
        private int widthMargin = 5;
        private int heightMargin = 2;

        public NotificationItemViewController(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public NotificationItemViewController(NSCoder coder) : base(coder)
        {
        }

        internal NotificationItemViewController(ExtraInfo channel) :
            base(StringPool.ReadPooledString(34365) , NSBundle.MainBundle)
        {
            fChannel = channel;
        }

        public float Width
        {
            get { return width; }
            set { width = value; }
        }

        public float Height
        {
            get { return height; }
            set { height = value; }
        }

        /// <summary>
        /// For example, a 60x17 label and an 80x32 button put the label at (5,2) and the button at
        /// (70,0), giving a 150x32 view. The height comes from the button alone, so a label taller
        /// than the button would overflow.
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            string kindString = fChannel.Name;

            float xpos = widthMargin;

            NSTextField label = new NSTextField();
            label.StringValue = kindString;
            label.Editable = false;
            label.Selectable = false;
            label.DrawsBackground = false;
            label.Bezeled = false;

            // CalcSize runs before FittingSize is read, so the label frame matches its text.
            label.CalcSize();
            SizeF label_size = label.FittingSize;

            RectangleF label_rect = new RectangleF(xpos, heightMargin,
                label_size.Width, label_size.Height);
            label.Frame = label_rect;
            xpos += label_rect.Width + widthMargin;

            NSButton button = new NSButton();
            button.Title = StringPool.ReadPooledString(34354);

            SizeF button_size = button.FittingSize;
            RectangleF button_rect = new RectangleF(xpos, 0,
                button_size.Width, button_size.Height);
            button.Frame = button_rect;
            button.Activated += showButtonClicked;
            xpos += button_rect.Width;

            NotificationItemView parent = ItemView;
            parent.AddSubview(label);
            parent.AddSubview(button);

            Width = xpos;
            Height = button_rect.Height;
            parent.Frame = new RectangleF(0, 0, Width, Height);
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }
        
        /// <summary>
        /// The click action runs on a thread-pool task, so it runs off the main thread and the
        /// button handler returns at once.
        /// </summary>
        private void showButtonClicked(object sender, EventArgs e)
        {
            Task.Factory.StartNew(
                fChannel.TreatClickedAction);
        }
        

        /// <summary>
        /// The cast throws InvalidCastException if the nib's view is not a NotificationItemView.
        /// </summary>
        public NotificationItemView ItemView
        {
            get { return (NotificationItemView) base.View; }
        }
    }
}
