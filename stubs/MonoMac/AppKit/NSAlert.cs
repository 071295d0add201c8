// Stand-in for MonoMac (AppKit): alerts and open panels. An alert shows as a window line on the console
// and is answered at once with its OK button; an open panel waits for the console's
// `open-panel <path>` (or `open-panel cancel`) answer, or takes one given beforehand.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public class NSAlert : NSObject
    {
        const int FirstButtonReturn = 1000;

        public string MessageText { get; set; } = string.Empty;

        // Prints the alert as a window shown and hidden again, answered with its (only) OK button.
        public int RunModal()
        {
            Host.HostConsole.PrintWindowShown("Alert", "NSAlert", new[] { MessageText }, new[] { "OK" });
            Host.HostConsole.PrintWindowHidden("Alert", "NSAlert");
            return FirstButtonReturn;
        }
    }

    public class NSOpenPanel : NSPanel
    {
        static string presetChoice;
        static NSOpenPanel waiting;
        Action<int> completion;

        public NSOpenPanel()
        {
            Title = "Open";
        }

        public NSUrl[] Urls { get; private set; } = new NSUrl[0];

        public bool CanChooseFiles { get; set; } = true;
        public bool CanChooseDirectories { get; set; }
        public bool AllowsMultipleSelection { get; set; }

        // Shows the panel as a sheet; the choice comes from the console (open-panel) and is answered
        // on the main loop: 1 with Urls set, 0 when cancelled.
        public void BeginSheet(NSWindow window, Action<int> resultCallback)
        {
            completion = resultCallback;
            Host.HostConsole.PrintWindowShown(Title, "NSOpenPanel", new[] { "choose with: open-panel <path> | open-panel cancel" }, new[] { "Cancel", "Open" });
            if (presetChoice != null)
            {
                var choice = presetChoice;
                presetChoice = null;
                NSRunLoopHost.Post(() => Answer(choice));
                return;
            }
            if (waiting != null)
                waiting.Answer(null);
            waiting = this;
        }

        // Host (console, on the main loop): answers the open panel, or keeps the answer for the next one.
        // A null path cancels.
        internal static string Choose(string path)
        {
            if (waiting == null)
            {
                presetChoice = path;
                return path == null ? "open panel: nothing to cancel" : "open panel: next choice is " + path;
            }
            var panel = waiting;
            panel.Answer(path);
            return path == null ? "open panel: cancelled" : "open panel: chose " + path;
        }

        void Answer(string path)
        {
            if (waiting == this)
                waiting = null;
            Urls = path == null ? new NSUrl[0] : new[] { NSUrl.FromFilename(path) };
            Host.HostConsole.PrintWindowHidden(Title, "NSOpenPanel");
            var callback = completion;
            completion = null;
            if (callback != null)
                callback(path == null ? 0 : 1);
        }
    }
}
