// Stand-in for MonoMac (AppKit): controls and their cells (buttons, text fields, image views).
// They keep the titles, values, images and flags the code sets; a click (from the console) raises
// Activated and runs the action connected in the nib.
using System;
using System.Drawing;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public class NSCell : NSObject
    {
        string title = string.Empty;
        NSAttributedString attributedTitle;

        public NSCell() { }
        public NSCell(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSCell(NSCoder coder) : base(coder) { }

        public virtual string Title
        {
            get { return attributedTitle != null ? attributedTitle.Value : title; }
            set
            {
                title = value ?? string.Empty;
                attributedTitle = null;
            }
        }

        public virtual NSAttributedString AttributedTitle
        {
            get { return attributedTitle ?? new NSAttributedString(title); }
            set { attributedTitle = value; }
        }

        public virtual string StringValue
        {
            get { return Title; }
            set { Title = value; }
        }

        public virtual NSAttributedString AttributedStringValue
        {
            get { return AttributedTitle; }
            set { AttributedTitle = value; }
        }

        public virtual NSImage Image { get; set; }
        public virtual NSFont Font { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public virtual bool Editable { get; set; }
        public virtual bool Selectable { get; set; }
        public virtual bool Bezeled { get; set; }
        public virtual NSControlSize ControlSize { get; set; }
    }

    public class NSButtonCell : NSCell
    {
        string alternateTitle = string.Empty;
        NSAttributedString attributedAlternateTitle;

        public NSButtonCell() { }
        public NSButtonCell(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSButtonCell(NSCoder coder) : base(coder) { }

        public virtual string AlternateTitle
        {
            get { return attributedAlternateTitle != null ? attributedAlternateTitle.Value : alternateTitle; }
            set
            {
                alternateTitle = value ?? string.Empty;
                attributedAlternateTitle = null;
            }
        }

        public virtual NSAttributedString AttributedAlternateTitle
        {
            get { return attributedAlternateTitle ?? new NSAttributedString(alternateTitle); }
            set { attributedAlternateTitle = value; }
        }

        public virtual NSImage AlternateImage { get; set; }
        public virtual NSCellImagePosition ImagePosition { get; set; }
        public virtual NSBezelStyle BezelStyle { get; set; } = NSBezelStyle.Rounded;
        public virtual NSImageScale ImageScale { get; set; }
        public virtual bool ShowsBorderOnlyWhileMouseInside { get; set; }
    }

    public class NSTextFieldCell : NSCell
    {
        public NSTextFieldCell() { }
        public NSTextFieldCell(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSTextFieldCell(NSCoder coder) : base(coder) { }

        public virtual string PlaceholderString { get; set; }
        public virtual NSColor TextColor { get; set; }
        public virtual bool DrawsBackground { get; set; }
    }

    public class NSControl : NSView
    {
        NSCell cell;

        public NSControl() { }
        public NSControl(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSControl(NSCoder coder) : base(coder) { }
        public NSControl(RectangleF frameRect) : base(frameRect) { }

        // Raised when the control is clicked (or its text is committed).
        public event EventHandler Activated;

        public virtual NSCell Cell
        {
            get { return cell ?? (cell = CreateCell()); }
            set { cell = value; }
        }

        internal virtual NSCell CreateCell()
        {
            return new NSCell();
        }

        public virtual bool Enabled
        {
            get { return Cell.Enabled; }
            set { Cell.Enabled = value; }
        }

        public virtual string StringValue
        {
            get { return Cell.StringValue; }
            set { Cell.StringValue = value; }
        }

        public virtual NSAttributedString AttributedStringValue
        {
            get { return Cell.AttributedStringValue; }
            set { Cell.AttributedStringValue = value; }
        }

        public virtual NSFont Font
        {
            get { return Cell.Font ?? (Cell.Font = NSFont.SystemFontOfSize(NSFont.SystemFontSize)); }
            set { Cell.Font = value; }
        }

        // Host: a click. Runs what a mouse click runs on an enabled control: Activated, then the
        // action connected in the nib (with this control as the sender).
        internal ActionConnection NibAction { get; set; }

        internal void SendActivated()
        {
            if (Activated != null)
                Activated(this, EventArgs.Empty);
            if (NibAction != null)
                NibAction.Invoke(this);
        }

        public virtual void PerformClick(NSObject sender)
        {
            if (Enabled && !Hidden)
                SendActivated();
        }

        /// <summary>
        /// Text size here is only an estimate from character counts: each character of the longest
        /// line is 0.55 of the point size wide, and each line is 1.25 of it tall, both rounded up.
        /// AppKit instead measures the glyphs of the actual font. For example, "Hello" at 13pt
        /// gives 36 by 17 (5 × 13 × 0.55 = 35.75, and 13 × 1.25 = 16.25). A button then fits to 64
        /// by a fixed 32.
        /// </summary>
        internal static SizeF TextSize(string text, NSFont font)
        {
            float size = font != null ? font.PointSize : NSFont.SystemFontSize;
            var lines = (text ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (var line in lines)
                longest = Math.Max(longest, line.Length);
            return new SizeF((float)Math.Ceiling(longest * size * 0.55f), (float)Math.Ceiling(lines.Length * size * 1.25f));
        }
    }

    // An action connection from a nib: the target object and its method.
    internal sealed class ActionConnection
    {
        public NSObject Target;
        public System.Reflection.MethodInfo Method;

        public void Invoke(NSObject sender)
        {
            var parameters = Method.GetParameters();
            Method.Invoke(Target, parameters.Length == 0 ? new object[0] : new object[] { sender });
        }
    }

    public class NSButton : NSControl
    {
        public NSButton() { }
        public NSButton(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSButton(NSCoder coder) : base(coder) { }
        public NSButton(RectangleF frameRect) : base(frameRect) { }

        internal override NSCell CreateCell()
        {
            return new NSButtonCell();
        }

        // A mouse click on an enabled button runs its action (the console's `mouse down`).
        public override void MouseDown(NSEvent theEvent)
        {
            // The action runs on mouse down, with no tracking. AppKit's button instead tracks the
            // mouse and sends its action only when the mouse is released inside it.
            if (Enabled)
                SendActivated();
        }

        NSButtonCell ButtonCell { get { return Cell as NSButtonCell ?? new NSButtonCell(); } }

        public virtual string Title
        {
            get { return Cell.Title; }
            set { Cell.Title = value; }
        }

        public virtual NSAttributedString AttributedTitle
        {
            get { return Cell.AttributedTitle; }
            set { Cell.AttributedTitle = value; }
        }

        public virtual string AlternateTitle
        {
            get { return ButtonCell.AlternateTitle; }
            set { ButtonCell.AlternateTitle = value; }
        }

        public virtual NSAttributedString AttributedAlternateTitle
        {
            get { return ButtonCell.AttributedAlternateTitle; }
            set { ButtonCell.AttributedAlternateTitle = value; }
        }

        public virtual NSImage Image
        {
            get { return Cell.Image; }
            set { Cell.Image = value; }
        }

        public virtual NSImage AlternateImage
        {
            get { return ButtonCell.AlternateImage; }
            set { ButtonCell.AlternateImage = value; }
        }

        public virtual NSCellImagePosition ImagePosition
        {
            get { return ButtonCell.ImagePosition; }
            set { ButtonCell.ImagePosition = value; }
        }

        public virtual NSBezelStyle BezelStyle
        {
            get { return ButtonCell.BezelStyle; }
            set { ButtonCell.BezelStyle = value; }
        }

        public override SizeF FittingSize
        {
            get
            {
                var text = TextSize(Title, Font);
                return new SizeF(text.Width + 28, 32);
            }
        }
    }

    public class NSTextField : NSControl
    {
        public NSTextField()
        {
            Editable = true;
            Selectable = true;
            Bezeled = true;
            DrawsBackground = true;
        }

        public NSTextField(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSTextField(NSCoder coder) : base(coder) { }
        public NSTextField(RectangleF frameRect) : this() { Frame = frameRect; }

        // Raised when the text is changed by typing (the console's `type` command).
        public event EventHandler Changed;

        internal override NSCell CreateCell()
        {
            return new NSTextFieldCell();
        }

        NSTextFieldCell FieldCell { get { return Cell as NSTextFieldCell ?? new NSTextFieldCell(); } }

        public virtual bool Editable
        {
            get { return Cell.Editable; }
            set { Cell.Editable = value; }
        }

        public virtual bool Selectable
        {
            get { return Cell.Selectable; }
            set { Cell.Selectable = value; }
        }

        public virtual bool Bezeled
        {
            get { return Cell.Bezeled; }
            set { Cell.Bezeled = value; }
        }

        public virtual bool DrawsBackground
        {
            get { return FieldCell.DrawsBackground; }
            set { FieldCell.DrawsBackground = value; }
        }

        public virtual NSColor TextColor
        {
            get { return FieldCell.TextColor; }
            set { FieldCell.TextColor = value; }
        }

        public virtual string PlaceholderString
        {
            get { return FieldCell.PlaceholderString; }
            set { FieldCell.PlaceholderString = value; }
        }

        public virtual SizeF CalcSize()
        {
            return FittingSize;
        }

        public override SizeF FittingSize
        {
            get
            {
                var text = TextSize(StringValue, Font);
                return new SizeF(text.Width + 4, text.Height + 5);
            }
        }

        // Host: typing. Replaces the text as a user editing the field would, then raises Changed.
        internal void Type(string text)
        {
            StringValue = text;
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }

    public class NSImageView : NSControl
    {
        public NSImageView() { }
        public NSImageView(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSImageView(NSCoder coder) : base(coder) { }
        public NSImageView(RectangleF frameRect) : base(frameRect) { }

        public virtual NSImage Image { get; set; }
    }
}
