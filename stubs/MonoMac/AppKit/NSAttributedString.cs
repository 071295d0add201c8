// Stand-in for MonoMac (AppKit/Foundation): attributed strings, string attributes, paragraph styles and
// the text layout classes used to measure text. Each character keeps its own attribute set; sizes
// come from a plain estimate of glyph widths (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public class NSAttributedString : NSObject
    {
        public static readonly NSString FontAttributeName = new NSString("NSFont");
        public static readonly NSString ForegroundColorAttributeName = new NSString("NSColor");
        public static readonly NSString ParagraphStyleAttributeName = new NSString("NSParagraphStyle");

        // One attribute set per character; sets are never changed in place, only replaced.
        internal readonly StringBuilder text = new StringBuilder();
        internal readonly List<Dictionary<string, NSObject>> attributes = new List<Dictionary<string, NSObject>>();

        public NSAttributedString() { }

        public NSAttributedString(string str) : this(str, (NSDictionary)null) { }

        public NSAttributedString(string str, NSStringAttributes attributes)
            : this(str, attributes == null ? null : attributes.Dictionary) { }

        public NSAttributedString(string str, NSDictionary attributes)
        {
            var set = new Dictionary<string, NSObject>();
            if (attributes != null)
            {
                foreach (var pair in attributes)
                    set[pair.Key.ToString()] = pair.Value;
            }
            Insert(0, str ?? string.Empty, set);
        }

        public NSAttributedString(NSAttributedString other)
        {
            text.Append(other.text.ToString());
            this.attributes.AddRange(other.attributes);
        }

        public string Value { get { return text.ToString(); } }

        public int Length { get { return text.Length; } }

        // The size the text takes on one line per paragraph, in the font of its first character.
        public SizeF Size
        {
            // Unlike AppKit, which measures each run in its own font and paragraph style, this
            // stub sizes the whole string in the first character's font only, and an empty string
            // passes no font at all.
            get { return NSControl.TextSize(Value, FontAt(0)); }
        }

        public NSDictionary GetAttributes(int location, out NSRange effectiveRange)
        {
            CheckIndex(location);
            effectiveRange = RunAt(location);
            var result = new NSDictionary();
            foreach (var pair in attributes[location])
                result[new NSString(pair.Key)] = pair.Value;
            return result;
        }

        public NSObject GetAttribute(NSString attribute, int location, out NSRange effectiveRange)
        {
            CheckIndex(location);
            effectiveRange = RunAt(location);
            NSObject value;
            return attributes[location].TryGetValue(attribute.ToString(), out value) ? value : null;
        }

        public override string ToString()
        {
            return Value;
        }

        internal NSFont FontAt(int index)
        {
            NSObject font = null;
            if (index < attributes.Count)
                attributes[index].TryGetValue(FontAttributeName.ToString(), out font);
            return font as NSFont;
        }

        internal void Insert(int location, string str, Dictionary<string, NSObject> set)
        {
            text.Insert(location, str);
            attributes.InsertRange(location, Enumerable.Repeat(set, str.Length));
        }

        // Changes the attribute sets of a range through the given edit.
        internal void Edit(NSRange range, Action<Dictionary<string, NSObject>> edit)
        {
            CheckRange(range);
            Dictionary<string, NSObject> lastOld = null, lastNew = null;
            for (int i = range.Location; i < range.Location + range.Length; i++)
            {
                if (attributes[i] != lastOld)
                {
                    lastOld = attributes[i];
                    lastNew = new Dictionary<string, NSObject>(lastOld);
                    edit(lastNew);
                }
                attributes[i] = lastNew;
            }
        }

        internal void CheckIndex(int location)
        {
            if (location < 0 || location >= Length)
                throw new ArgumentOutOfRangeException("location", "NSRangeException: index " + location + " out of bounds; string length " + Length);
        }

        internal void CheckRange(NSRange range)
        {
            if (range.Location < 0 || range.Length < 0 || range.Location + range.Length > Length)
                throw new ArgumentOutOfRangeException("range", "NSRangeException: range " + range + " out of bounds; string length " + Length);
        }

        NSRange RunAt(int location)
        {
            var set = attributes[location];
            int start = location, end = location + 1;
            while (start > 0 && SameSet(attributes[start - 1], set))
                start--;
            while (end < attributes.Count && SameSet(attributes[end], set))
                end++;
            return new NSRange(start, end - start);
        }

        static bool SameSet(Dictionary<string, NSObject> a, Dictionary<string, NSObject> b)
        {
            if (a == b)
                return true;
            if (a.Count != b.Count)
                return false;
            foreach (var pair in a)
            {
                NSObject other;
                if (!b.TryGetValue(pair.Key, out other) || !Equals(other, pair.Value))
                    return false;
            }
            return true;
        }
    }

    public class NSMutableAttributedString : NSAttributedString
    {
        public NSMutableAttributedString() { }
        public NSMutableAttributedString(string str) : base(str) { }
        public NSMutableAttributedString(string str, NSStringAttributes attributes) : base(str, attributes) { }
        public NSMutableAttributedString(NSAttributedString other) : base(other) { }

        public void AddAttribute(NSString attributeName, NSObject value, NSRange range)
        {
            Edit(range, set => set[attributeName.ToString()] = value);
        }

        public void AddAttributes(NSDictionary attrs, NSRange range)
        {
            Edit(range, set =>
            {
                foreach (var pair in attrs)
                    set[pair.Key.ToString()] = pair.Value;
            });
        }

        public void AddAttributes(NSStringAttributes attrs, NSRange range)
        {
            AddAttributes(attrs.Dictionary, range);
        }

        // The new characters take the attributes of the first replaced character (or of the one
        // before the range when the range is empty), as Cocoa does.
        public void Replace(NSRange range, string newValue)
        {
            CheckRange(range);
            Dictionary<string, NSObject> set;
            if (range.Length > 0)
                set = attributes[range.Location];
            else if (range.Location > 0)
                set = attributes[range.Location - 1];
            else if (Length > 0)
                set = attributes[0];
            else
                set = new Dictionary<string, NSObject>();
            text.Remove(range.Location, range.Length);
            attributes.RemoveRange(range.Location, range.Length);
            Insert(range.Location, newValue ?? string.Empty, set);
        }

        public void Append(NSAttributedString other)
        {
            text.Append(other.text.ToString());
            attributes.AddRange(other.attributes);
        }
    }

    // The typed face of an attribute dictionary.
    public class NSStringAttributes
    {
        readonly NSDictionary dictionary = new NSDictionary();

        public NSStringAttributes() { }

        public NSStringAttributes(NSDictionary dictionary)
        {
            foreach (var pair in dictionary)
                this.dictionary[pair.Key] = pair.Value;
        }

        public NSDictionary Dictionary { get { return dictionary; } }

        public NSFont Font
        {
            get { return dictionary[NSAttributedString.FontAttributeName] as NSFont; }
            set { dictionary[NSAttributedString.FontAttributeName] = value; }
        }

        public NSColor ForegroundColor
        {
            get { return dictionary[NSAttributedString.ForegroundColorAttributeName] as NSColor; }
            set { dictionary[NSAttributedString.ForegroundColorAttributeName] = value; }
        }

    }

    public class NSParagraphStyle : NSObject
    {
        public virtual NSTextAlignment Alignment { get; set; } = NSTextAlignment.Natural;
        public virtual float MinimumLineHeight { get; set; }
        public virtual float MaximumLineHeight { get; set; }
    }

    public class NSMutableParagraphStyle : NSParagraphStyle
    {
        public void SetParagraphStyle(NSParagraphStyle other)
        {
            Alignment = other.Alignment;
            MinimumLineHeight = other.MinimumLineHeight;
            MaximumLineHeight = other.MaximumLineHeight;
        }
    }

    public class NSTextStorage : NSMutableAttributedString
    {
        public NSTextStorage(string str) : base(str) { }

        public void AddLayoutManager(NSLayoutManager layoutManager)
        {
            layoutManager.TextStorage = this;
        }
    }

    public class NSTextContainer : NSObject
    {
        public NSTextContainer(SizeF containerSize)
        {
            ContainerSize = containerSize;
        }

        public SizeF ContainerSize { get; set; }
        public float LineFragmentPadding { get; set; } = 5f;
    }

    // Lays text out in word-wrapped lines across the container width, with estimated glyph widths.
    public class NSLayoutManager : NSObject
    {
        readonly List<NSTextContainer> containers = new List<NSTextContainer>();

        internal NSTextStorage TextStorage { get; set; }

        /// <summary>
        /// This stub never reads the containers kept here: layout always uses the container passed
        /// to each method, whereas in AppKit text is laid out only through the containers added to
        /// the layout manager.
        /// </summary>
        public void AddTextContainer(NSTextContainer container)
        {
            containers.Add(container);
        }

        /// <summary>
        /// Unlike AppKit, this counts characters rather than glyphs, and it uses only the
        /// rectangle's bottom: the range always starts at 0 and takes every whole line whose top
        /// lies above bounds.Bottom, whatever the rectangle's origin or width.
        /// </summary>
        public NSRange GlyphRangeForBoundingRect(RectangleF bounds, NSTextContainer container)
        {
            int count = 0;
            float top = 0;
            foreach (var line in Layout(container))
            {
                if (top >= bounds.Bottom)
                    break;
                count += line.Characters;
                top += line.Height;
            }
            return new NSRange(0, count);
        }

        public RectangleF GetUsedRectForTextContainer(NSTextContainer container)
        {
            float width = 0, height = 0;
            foreach (var line in Layout(container))
            {
                width = Math.Max(width, line.Width);
                height += line.Height;
            }
            return new RectangleF(0, 0, width == 0 ? 0 : width + 2 * container.LineFragmentPadding, height);
        }

        struct Line
        {
            public int Characters;
            public float Width;
            public float Height;
        }

        /// <summary>
        /// Unlike AppKit, no glyph is measured: every character counts as 0.55 of the first
        /// character's point size wide and a line as 1.25 of it rounded up, bounded only by the
        /// first character's paragraph style. For a 12-point font in a 100-point-wide container
        /// with padding 5, that is 6.6 per character, 15 per line and (100 - 10) / 6.6 = 13
        /// characters a line.
        /// </summary>
        IEnumerable<Line> Layout(NSTextContainer container)
        {
            if (TextStorage == null || TextStorage.Length == 0)
                yield break;
            var font = TextStorage.FontAt(0);
            float size = font != null ? font.PointSize : NSFont.SystemFontSize;
            float charWidth = size * 0.55f;
            float lineHeight = (float)Math.Ceiling(size * 1.25f);
            NSRange range;
            var style = TextStorage.GetAttribute(NSAttributedString.ParagraphStyleAttributeName, 0, out range) as NSParagraphStyle;
            if (style != null && style.MinimumLineHeight > lineHeight)
                lineHeight = style.MinimumLineHeight;
            if (style != null && style.MaximumLineHeight > 0 && style.MaximumLineHeight < lineHeight)
                lineHeight = style.MaximumLineHeight;
            float maxWidth = container.ContainerSize.Width - 2 * container.LineFragmentPadding;
            int perLine = Math.Max(1, (int)(maxWidth / charWidth));
            foreach (var paragraph in TextStorage.Value.Split('\n'))
            {
                var words = paragraph.Split(' ');
                int lineChars = 0;
                foreach (var word in words)
                {
                    int needed = lineChars == 0 ? word.Length : lineChars + 1 + word.Length;
                    if (lineChars > 0 && needed > perLine)
                    {
                        yield return new Line { Characters = lineChars + 1, Width = lineChars * charWidth, Height = lineHeight };
                        lineChars = word.Length;
                    }
                    else
                    {
                        lineChars = needed;
                    }
                    while (lineChars > perLine)
                    {
                        yield return new Line { Characters = perLine, Width = perLine * charWidth, Height = lineHeight };
                        lineChars -= perLine;
                    }
                }
                yield return new Line { Characters = lineChars + 1, Width = lineChars * charWidth, Height = lineHeight };
            }
        }
    }
}
