// Stand-in for MonoMac (CoreGraphics): colours, images and the window-list options. Nothing is drawn,
// so an image is its size and a colour its components.
using System;
using System.Drawing;

namespace MonoMac.CoreGraphics
{
    public class CGColor : IDisposable
    {
        public CGColor(float red, float green, float blue, float alpha)
        {
            Components = new[] { red, green, blue, alpha };
        }

        public CGColor(float red, float green, float blue) : this(red, green, blue, 1f)
        {
        }

        public float[] Components { get; private set; }

        public void Dispose()
        {
        }
    }

    public class CGImage : IDisposable
    {
        public CGImage(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public void Dispose()
        {
        }
    }

    [Flags]
    public enum CGWindowListOption : uint
    {
        All = 0,
        OnScreenOnly = 1 << 0,
        OnScreenAboveWindow = 1 << 1,
        OnScreenBelowWindow = 1 << 2,
        IncludingWindow = 1 << 3,
        ExcludeDesktopElements = 1 << 4,
    }
}
