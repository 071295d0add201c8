// Stand-in for MonoMac (AppKit): the application object, its delegate and the workspace. Main loads
// the main nib (MainMenu.xib, whose File's Owner is the application), calls the delegate's
// FinishedLaunching, starts the console and runs the main loop on the calling thread until Terminate.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public class NSApplicationDelegate : NSObject
    {
        public NSApplicationDelegate() { }
        public NSApplicationDelegate(IntPtr handle) : base(handle) { }
        [Export("initWithCoder:")]
        public NSApplicationDelegate(NSCoder coder) : base(coder) { }

        public virtual void FinishedLaunching(NSObject notification) { }
    }

    public class NSApplication : NSResponder
    {
        static NSApplication shared;
        static readonly List<WeakReference> windows = new List<WeakReference>();

        public NSApplication() { }
        public NSApplication(IntPtr handle) : base(handle) { }

        public static NSApplication SharedApplication
        {
            get { return shared ?? (shared = new NSApplication()); }
        }

        // Creates the shared application and takes the calling thread as the main thread.
        public static void Init()
        {
            if (shared == null)
                shared = new NSApplication();
            NSRunLoopHost.SetMainThread();
        }

        // Loads the main nib, launches, and runs the main loop until Terminate (or the console's quit).
        public static void Main(string[] args)
        {
            Init();
            var app = SharedApplication;
            NSRunLoopHost.Post(() =>
            {
                // A failing launch is reported by the loop; the application (and the console) keep running.
                try
                {
                    Host.NibLoader.Load("MainMenu", app);
                    if (app.Delegate != null)
                        app.Delegate.FinishedLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification", app));
                }
                finally
                {
                    Host.HostConsole.Start();
                }
            });
            NSRunLoopHost.Run();
        }

        public NSApplicationDelegate Delegate { get; set; }

        public NSWindow MainWindow { get; internal set; }
        public NSWindow KeyWindow { get; internal set; }
        public bool Active { get; private set; }

        // Every window made (and not yet collected), in the order they were made.
        public NSWindow[] Windows
        {
            get
            {
                lock (windows)
                {
                    windows.RemoveAll(w => !w.IsAlive);
                    return windows.Select(w => w.Target as NSWindow).Where(w => w != null).ToArray();
                }
            }
        }

        internal static void RegisterWindow(NSWindow window)
        {
            lock (windows)
                windows.Add(new WeakReference(window));
        }

        // The window server keeps windows on screen alive.
        static readonly HashSet<NSWindow> onScreen = new HashSet<NSWindow>();

        internal static void SetOnScreen(NSWindow window, bool visible)
        {
            lock (windows)
            {
                if (visible)
                    onScreen.Add(window);
                else
                    onScreen.Remove(window);
            }
        }

        public void ActivateIgnoringOtherApps(bool flag)
        {
            Active = true;
        }

        public void Terminate(NSObject sender)
        {
            NSRunLoopHost.Stop();
        }

        public void Stop(NSObject sender)
        {
            NSRunLoopHost.Stop();
        }
    }

    public class NSWorkspace : NSObject
    {
        static readonly NSWorkspace shared = new NSWorkspace();

        public static NSWorkspace SharedWorkspace { get { return shared; } }
    }
}
