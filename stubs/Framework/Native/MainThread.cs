// Replacement for the maker's library (Util.Threading, MainThread): checks that code runs on the GUI
// (main loop) thread of the MonoMac stand-in.
using System;
using MonoMac.Foundation;

namespace Util.Threading
{
    public static class MainThread
    {
        public static bool IsGuiThread
        {
            get { return NSRunLoopHost.IsMainThread; }
        }

        public static void EnsureGuiThread()
        {
            if (!NSRunLoopHost.IsMainThread)
            {
                throw new InvalidOperationException("This must run on the main (GUI) thread.");
            }
        }
    }
}
