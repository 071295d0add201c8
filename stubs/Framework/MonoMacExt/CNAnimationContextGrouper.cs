// Replacement for the maker's library (Util.MonoMac.AppKit): groups the animator changes made inside a
// `using` block into one animation of the given duration. The MonoMac stand-in's animators apply their
// changes at once (nothing is drawn), so a group only records its duration while it is open.
using System;
using System.Collections.Generic;

namespace Util.MonoMac.AppKit
{
    public sealed class CNAnimationContextGrouper : IDisposable
    {
        [ThreadStatic]
        static Stack<CNAnimationContextGrouper> open;

        bool disposed;

        public CNAnimationContextGrouper(float seconds)
        {
            Duration = seconds;
            if (open == null)
                open = new Stack<CNAnimationContextGrouper>();
            open.Push(this);
        }

        public float Duration { get; private set; }

        /// <summary>The duration of the innermost open group on this thread (0 when none).</summary>
        public static float CurrentDuration
        {
            get { return open != null && open.Count > 0 ? open.Peek().Duration : 0f; }
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            if (open != null && open.Count > 0 && open.Peek() == this)
                open.Pop();
        }
    }
}
