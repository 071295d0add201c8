// Replacement for the maker's library (Util): raising an event through a snapshot of its handler field,
// so a handler removed on another thread meanwhile does not cause a null call.
using System;
using System.Threading;

namespace Util
{
    public static class EventArgsExtensionMethods
    {
        public static void Raise<TArgs>(this TArgs args, object sender, ref EventHandler<TArgs> handler)
            where TArgs : EventArgs
        {
            EventHandler<TArgs> snapshot = Volatile.Read(ref handler);
            if (snapshot != null)
                snapshot(sender, args);
        }

        public static void Raise(this EventArgs args, object sender, ref EventHandler handler)
        {
            EventHandler snapshot = Volatile.Read(ref handler);
            if (snapshot != null)
                snapshot(sender, args);
        }
    }
}
