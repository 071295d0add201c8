// Stand-in for MonoMac (AppKit): fonts, colours, images and screens. A font is its name and size, a
// colour its components, an image its size; the screen is a fixed 1440x900 display.
using System;
using System.Drawing;
using System.IO;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public class NSFont : NSObject
    {
        public const float SystemFontSize = 13f;

        NSFont(string fontName, float pointSize)
        {
            FontName = fontName;
            PointSize = pointSize <= 0 ? SystemFontSize : pointSize;
        }

        public string FontName { get; private set; }
        public float PointSize { get; private set; }

        public static NSFont SystemFontOfSize(float fontSize)
        {
            return new NSFont(".AppleSystemUIFont", fontSize);
        }

        public static NSFont BoldSystemFontOfSize(float fontSize)
        {
            return new NSFont(".AppleSystemUIFontBold", fontSize);
        }

        public override bool Equals(object obj)
        {
            var other = obj as NSFont;
            return other != null && other.FontName == FontName && other.PointSize == PointSize;
        }

        public override int GetHashCode()
        {
            return (FontName ?? string.Empty).GetHashCode() ^ PointSize.GetHashCode();
        }

        public override string ToString()
        {
            return FontName + " " + PointSize + "pt";
        }
    }

    public class NSColor : NSObject
    {
        NSColor(float red, float green, float blue, float alpha, string name)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
            Name = name;
        }

        float Red { get; set; }
        float Green { get; set; }
        float Blue { get; set; }
        float Alpha { get; set; }
        string Name { get; set; }

        public static NSColor Clear { get { return new NSColor(0, 0, 0, 0, "clear"); } }
        public static NSColor Gray { get { return new NSColor(0.5f, 0.5f, 0.5f, 1, "gray"); } }

        public static NSColor FromCalibratedRgba(float red, float green, float blue, float alpha)
        {
            return new NSColor(red, green, blue, alpha, null);
        }

        public override bool Equals(object obj)
        {
            var other = obj as NSColor;
            return other != null && other.Red == Red && other.Green == Green && other.Blue == Blue && other.Alpha == Alpha;
        }

        public override int GetHashCode()
        {
            return Red.GetHashCode() ^ Green.GetHashCode() ^ Blue.GetHashCode() ^ Alpha.GetHashCode();
        }

        public override string ToString()
        {
            return Name ?? string.Format("rgba({0}, {1}, {2}, {3})", Red, Green, Blue, Alpha);
        }
    }

    // An image is its size. A file image is 32x32 unless it is a PNG whose header gives its size;
    // a missing file gives an empty image.
    public class NSImage : NSObject
    {
        public NSImage(SizeF size)
        {
            Size = size;
        }

        public NSImage(string fileName)
        {
            Size = ReadSize(fileName);
        }

        public virtual SizeF Size { get; set; }

        // A named (system or nib) image: nothing is drawn, so only its size.
        internal static NSImage ImageNamed(string name)
        {
            // Any name gives a new 32x32 image, never null. AppKit's imageNamed instead returns
            // null when no image has that name.
            return new NSImage(new SizeF(32, 32));
        }

        static SizeF ReadSize(string fileName)
        {
            try
            {
                using (var stream = File.OpenRead(fileName))
                {
                    var header = new byte[24];
                    if (stream.Read(header, 0, 24) == 24 && header[1] == 'P' && header[2] == 'N' && header[3] == 'G')
                    {
                        int width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
                        int height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
                        return new SizeF(width, height);
                    }
                }
            }
            catch (IOException)
            {
                return SizeF.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                return SizeF.Empty;
            }
            return new SizeF(32, 32);
        }
    }

    public class NSScreen : NSObject
    {
        static readonly NSScreen main = new NSScreen(new RectangleF(0, 0, 1440, 900), new RectangleF(0, 0, 1440, 877));

        NSScreen(RectangleF frame, RectangleF visibleFrame)
        {
            Frame = frame;
            VisibleFrame = visibleFrame;
        }

        public static NSScreen MainScreen { get { return main; } }
        public static NSScreen[] Screens { get { return new[] { main }; } }

        public RectangleF Frame { get; private set; }
        public RectangleF VisibleFrame { get; private set; }
    }
}
