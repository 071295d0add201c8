// Replacement for the maker's library (Util.MonoMac.AppKit): groups the animator changes made inside a
// `using` block into one animation of the given duration. The MonoMac stand-in's animators apply their
// changes at once (nothing is drawn), so a group has nothing to wait for; it keeps its duration only.
using System;

namespace Util.MonoMac.AppKit
{
    public sealed class CNAnimationContextGrouper : IDisposable
    {
        public CNAnimationContextGrouper(float seconds)
        {
            Duration = seconds;
        }

        public float Duration { get; private set; }

        public void Dispose()
        {
        }
    }
}
