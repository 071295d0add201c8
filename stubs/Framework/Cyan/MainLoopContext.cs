// Replacement for the maker's library (Util.Cyan): the application's main-thread context
// (CyanApplication.MainThreadContext). Work posted here runs on the MonoMac stand-in's main loop
// (NSObject.BeginInvokeOnMainThread / InvokeOnMainThread).
using System;
using System.Threading;
using MonoMac.Foundation;

namespace Util.Cyan
{
    /// <summary>
    /// Hands callbacks to the main loop through one NSObject: both Post overloads queue without
    /// waiting, Send waits for the callback, and CreateCopy returns this same instance.
    /// </summary>
    public sealed class MainLoopContext : SynchronizationContext
    {
        readonly NSObject poster = new NSObject();

        public void Post(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            poster.BeginInvokeOnMainThread(() => action());
        }

        public override void Post(SendOrPostCallback callback, object state)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            poster.BeginInvokeOnMainThread(() => callback(state));
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            poster.InvokeOnMainThread(() => callback(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        public bool IsMainThread
        {
            get { return NSRunLoopHost.IsMainThread; }
        }
    }
}
