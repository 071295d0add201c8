// Replacement for the maker's library (Util.Native, Screensh): screen capture of a window. The window
// server of macOS isn't here and nothing is drawn, so this plain stand-in gives a blank image of the
// window's size (its frame, in points) and that frame as the bounds.
using System;
using System.Drawing;
using MonoMac.AppKit;
using MonoMac.CoreGraphics;
using Util.IO;

namespace Util.Native
{
    public static class Screensh
    {
        // includeFrame: the window's frame rather than its content; onScreenOnly: fail for a hidden window.
        public static CGImage TakeWindowScreen(NSWindow window, ref RectangleF bounds, ref string error, bool includeFrame, bool onScreenOnly)
        {
            if (window == null)
            {
                error = "No window to capture";
                return null;
            }
            if (onScreenOnly && !window.IsVisible)
            {
                error = "The window is not on screen";
                return null;
            }

            var frame = window.Frame;
            if (!includeFrame && window.ContentView != null)
            {
                var content = window.ContentView.Frame;
                frame = new RectangleF(frame.X + content.X, frame.Y + content.Y, content.Width, content.Height);
            }
            var width = (int)Math.Round(frame.Width);
            var height = (int)Math.Round(frame.Height);
            if (width <= 0 || height <= 0)
            {
                error = "The window has no size";
                return null;
            }

            bounds = frame;
            Log.Debug("Screensh: blank {0}x{1} capture of '{2}'", width, height, window.Title);
            return new CGImage(width, height);
        }
    }
}
