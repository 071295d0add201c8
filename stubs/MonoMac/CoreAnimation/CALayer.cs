// Stand-in for MonoMac (CoreAnimation): a layer keeps the geometry and look the code sets; nothing is drawn.
using System.Drawing;
using MonoMac.CoreGraphics;
using MonoMac.Foundation;

namespace MonoMac.CoreAnimation
{
    public class CALayer : NSObject
    {
        public RectangleF Frame { get; set; }
        public float CornerRadius { get; set; }
        public CGColor BackgroundColor { get; set; }
        public float BorderWidth { get; set; }
    }
}
