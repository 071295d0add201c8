// Stand-in for MonoMac (AppKit): alerts and open panels. An alert shows as a window line on the console
// and is answered at once with its first button; an open panel waits for the console's
// `open-panel <path>` (or `open-panel cancel`) answer, or takes one given beforehand.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public enum NSAlertButtonReturn
    {
        First = 1000,
        Second = 1001,
        Third = 1002,
    }

    public enum NSAlertStyle : ulong
    {
        Warning = 0,
        Informational = 1,
        Critical = 2,
    }

    public class NSAlert : NSObject
    {
        readonly List<string> buttons = new List<string>();

        public string MessageText { get; set; } = string.Empty;
        public string InformativeText { get; set; } = string.Empty;
        public NSAlertStyle AlertStyle { get; set; }

        public NSButton AddButton(string title)
        {
            buttons.Add(title);
            return new NSButton { Title = title };
        }

        // Prints the alert as a window shown and hidden again, answered with its first button.
        public int RunModal()
        {
            var shownButtons = buttons.Count > 0 ? buttons : new List<string> { "OK" };
            var texts = new List<string> { MessageText };
            if (!string.IsNullOrEmpty(InformativeText))
                texts.Add(InformativeText);
            Host.HostConsole.PrintWindowShown("Alert", "NSAlert", texts, shownButtons);
            Host.HostConsole.PrintWindowHidden("Alert", "NSAlert");
            return (int)NSAlertButtonReturn.First;
        }
    }

    public class NSSavePanel : NSPanel
    {
        public NSSavePanel()
        {
            Title = "Open";
        }

        public bool CanCreateDirectories { get; set; }
        public string[] AllowedFileTypes { get; set; }
        public NSUrl Url { get { return Urls.FirstOrDefault(); } }
        public NSUrl[] Urls { get; protected set; } = new NSUrl[0];
    }

    public class NSOpenPanel : NSSavePanel
    {
        static string presetChoice;
        static NSOpenPanel waiting;
        Action<int> completion;

        public NSOpenPanel() { }

        public static NSOpenPanel OpenPanel { get { return new NSOpenPanel(); } }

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

        public int RunModal()
        {
            var choice = presetChoice;
            presetChoice = null;
            Host.HostConsole.PrintWindowShown(Title, "NSOpenPanel", new string[0], new[] { "Cancel", "Open" });
            Host.HostConsole.PrintWindowHidden(Title, "NSOpenPanel");
            Urls = choice == null ? new NSUrl[0] : new[] { NSUrl.FromFilename(choice) };
            return choice == null ? 0 : 1;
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
