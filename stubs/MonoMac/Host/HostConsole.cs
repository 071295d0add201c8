// Stand-in for the screen, mouse and keyboard of MonoMac's host: the console. Commands are read from
// standard input, one a line, on a background thread and run on the main loop; windows shown or
// hidden print one line each. Other parts add their commands through Register.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace MonoMac.Host
{
    public static class HostConsole
    {
        static readonly object writeGate = new object();
        static readonly object verbGate = new object();
        static readonly List<Command> commands = new List<Command>();
        static readonly List<Func<NSView, IEnumerable<string>>> textProviders = new List<Func<NSView, IEnumerable<string>>>();
        static Thread reader;
        static long showCounter;
        static readonly Dictionary<NSWindow, long> shownAt = new Dictionary<NSWindow, long>();

        sealed class Command
        {
            public string Verb;
            public string Usage;
            public Action<string> Handler;
        }

        static HostConsole()
        {
            Register("windows", "windows                 list the visible windows (front first) with their texts, buttons and fields", ListWindows);
            Register("menu", "menu                    list the status bar items and their menu items", ListMenu);
            Register("click", "click <title|name>      click a button of a visible window (by title, else outlet name) or a tray menu item (by title); e.g. click Reload", Click);
            Register("type", "type <field> <text>     type into an editable text field named as in the `fields:` of `windows` (outlet name, \"placeholder\" or #N); e.g. type TxtAppName Safari", Type);
            Register("mouse", "mouse <enter|exit|down> <window> [<control>]  move the mouse into/out of or click a window (by title, (Class) or #N in `windows`), or one control in it (title or outlet name); e.g. mouse enter (NotifPanel)", Mouse);
            Register("window", "window <close|minimize|restore|fullscreen|move X Y|resize W H> <window>  what the title bar and the window edges do; e.g. window move Chat 100 200", WindowAction);
            Register("open-panel", "open-panel <path|cancel> answer the open panel (or the next one) with a file; e.g. open-panel /tmp/notifs.xml", OpenPanel);
            Register("quit", "quit                    terminate the application (NSApplication.Main returns)", Quit);
            Register("help", "help                    list the commands", rest => PrintUsage());
            MonoMac.WebKit.DomConsole.EnsureRegistered();
        }

        // Adds a command; the handler gets the rest of the line and runs on the main loop.
        public static void Register(string verb, string usage, Action<string> handler)
        {
            lock (verbGate)
            {
                commands.RemoveAll(c => c.Verb == verb);
                commands.Add(new Command { Verb = verb, Usage = usage, Handler = handler });
            }
        }

        // Adds texts a kind of view shows (e.g. a web view's page text) to the window lines.
        public static void RegisterViewTexts(Func<NSView, IEnumerable<string>> provider)
        {
            lock (verbGate)
                textProviders.Add(provider);
        }

        // Prints a line to standard output (flushed, thread-safe).
        public static void WriteLine(string line)
        {
            lock (writeGate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        // Runs one command line on the main loop (waits for it when called from another thread).
        public static void Execute(string line)
        {
            NSRunLoopHost.Invoke(() => Run(line));
        }

        // Starts reading standard input (once). When input ends the program keeps running.
        internal static void Start()
        {
            if (reader != null)
                return;
            reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    var command = line;
                    NSRunLoopHost.Invoke(() => Run(command));
                }
            });
            reader.IsBackground = true;
            reader.Name = "HostConsole";
            reader.Start();
        }

        static void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0)
                return;
            int space = line.IndexOf(' ');
            var verb = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            Command command;
            lock (verbGate)
                command = commands.FirstOrDefault(c => c.Verb == verb);
            if (command == null)
            {
                WriteLine("error: unknown command \"" + verb + "\"");
                PrintUsage();
                return;
            }
            try
            {
                command.Handler(rest);
            }
            catch (Exception e)
            {
                WriteLine("error: " + verb + ": " + e.GetType().Name + ": " + e.Message);
                Console.Error.WriteLine(e);
            }
        }

        static void PrintUsage()
        {
            List<Command> list;
            lock (verbGate)
                list = commands.ToList();
            WriteLine("commands:");
            foreach (var command in list)
                WriteLine("  " + command.Usage);
        }

        // ---- window lines ----

        internal static void WindowShown(NSWindow window)
        {
            lock (shownAt)
                shownAt[window] = ++showCounter;
            WriteLine("window shown: " + Describe(window));
        }

        internal static void WindowHidden(NSWindow window)
        {
            lock (shownAt)
                shownAt.Remove(window);
            WriteLine("window hidden: " + Quote(window.Title) + " (" + window.Class.Name + ")");
        }

        // For windows that are not NSWindow objects (alerts, panels answered at once).
        internal static void PrintWindowShown(string title, string className, IEnumerable<string> texts, IEnumerable<string> buttons)
        {
            WriteLine("window shown: " + Quote(title) + " (" + className + ") texts: " + List(texts) + " buttons: " + List(buttons));
        }

        internal static void PrintWindowHidden(string title, string className)
        {
            WriteLine("window hidden: " + Quote(title) + " (" + className + ")");
        }

        // Visible windows, the last shown first.
        static List<NSWindow> VisibleWindows()
        {
            lock (shownAt)
                return shownAt.Where(p => p.Key.IsVisible).OrderByDescending(p => p.Value).Select(p => p.Key).ToList();
        }

        static IEnumerable<NSView> VisibleViews(NSWindow window)
        {
            var content = window.ContentView;
            if (content == null || content.Hidden)
                return Enumerable.Empty<NSView>();
            return new[] { content }.Concat(content.Descendants()).Where(v => !v.IsHiddenOrHasHiddenAncestor);
        }

        // A view (or an ancestor) with alpha 0 is not seen, though it can still be clicked.
        static bool Transparent(NSView view)
        {
            for (var v = view; v != null; v = v.Superview)
            {
                if (v.AlphaValue <= 0)
                    return true;
            }
            return false;
        }

        static string Describe(NSWindow window)
        {
            var texts = new List<string>();
            var buttons = new List<string>();
            var fields = new List<string>();
            List<Func<NSView, IEnumerable<string>>> providers;
            lock (verbGate)
                providers = textProviders.ToList();
            foreach (var view in VisibleViews(window))
            {
                if (Transparent(view))
                    continue;
                var button = view as NSButton;
                var field = view as NSTextField;
                if (button != null)
                {
                    var title = button.Title;
                    if (!string.IsNullOrEmpty(title))
                        buttons.Add(title);
                    else if (NibLoader.OutletName(button) != null)
                        buttons.Add("#" + NibLoader.OutletName(button));
                }
                else if (field != null)
                {
                    if (!string.IsNullOrEmpty(field.StringValue))
                        texts.Add(field.StringValue);
                    if (field.Editable)
                        fields.Add(FieldName(field, fields.Count + 1) + "=" + Quote(field.StringValue));
                }
                foreach (var provider in providers)
                {
                    var more = provider(view);
                    if (more != null)
                        texts.AddRange(more.Where(t => !string.IsNullOrEmpty(t)));
                }
            }
            var line = Quote(window.Title) + " (" + window.Class.Name + ") texts: " + List(texts) + " buttons: " + List(buttons);
            if (fields.Count > 0)
                line += " fields: [" + string.Join(", ", fields) + "]";
            return line;
        }

        static string FieldName(NSTextField field, int index)
        {
            return NibLoader.OutletName(field)
                ?? (string.IsNullOrEmpty(field.PlaceholderString) ? null : Quote(field.PlaceholderString))
                ?? "#" + index;
        }

        static string Quote(string text)
        {
            return "\"" + (text ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
        }

        static string List(IEnumerable<string> items)
        {
            return "[" + string.Join(", ", items.Select(Quote)) + "]";
        }

        // ---- built-in commands ----

        static void ListWindows(string rest)
        {
            var windows = VisibleWindows();
            if (windows.Count == 0)
                WriteLine("windows: none");
            foreach (var window in windows)
                WriteLine("window: " + Describe(window));
        }

        static void ListMenu(string rest)
        {
            var items = NSStatusBar.SystemStatusBar.Items;
            if (items.Length == 0)
                WriteLine("menu: no status item");
            for (int i = 0; i < items.Length; i++)
            {
                var menu = items[i].Menu;
                var titles = menu == null ? new string[0] : menu.Items.Where(m => !m.Hidden)
                    .Select(m => m.Enabled ? m.Title : m.Title + " (disabled)");
                WriteLine("status item " + (i + 1) + ": " + Quote(items[i].Title) + " menu: " + List(titles));
            }
        }

        static void Click(string title)
        {
            if (title.Length > 1 && title.StartsWith("\"", StringComparison.Ordinal) && title.EndsWith("\"", StringComparison.Ordinal))
                title = title.Substring(1, title.Length - 2);
            if (title.Length == 0)
            {
                WriteLine("error: click: a title is needed");
                return;
            }
            foreach (var byName in new[] { false, true })
            {
                foreach (var window in VisibleWindows())
                {
                    var button = VisibleViews(window).OfType<NSButton>().FirstOrDefault(b =>
                        byName ? string.Equals(NibLoader.OutletName(b), title.TrimStart('#'), StringComparison.OrdinalIgnoreCase) : b.Title == title);
                    if (button == null)
                        continue;
                    if (!button.Enabled)
                    {
                        WriteLine("error: click: button " + Quote(title) + " in " + Quote(window.Title) + " is disabled");
                        return;
                    }
                    WriteLine("clicked: button " + Quote(title) + " in " + Quote(window.Title));
                    button.PerformClick(button);
                    return;
                }
            }
            foreach (var status in NSStatusBar.SystemStatusBar.Items)
            {
                var item = FindItem(status.Menu, title);
                if (item == null)
                    continue;
                if (!item.Enabled)
                {
                    WriteLine("error: click: menu item " + Quote(title) + " is disabled");
                    return;
                }
                WriteLine("clicked: menu item " + Quote(title));
                item.Click();
                return;
            }
            WriteLine("error: click: no button or menu item " + Quote(title));
        }

        static NSMenuItem FindItem(NSMenu menu, string title)
        {
            if (menu == null)
                return null;
            foreach (var item in menu.Items.Where(i => !i.Hidden))
            {
                if (item.Title == title)
                    return item;
                var below = FindItem(item.Submenu, title);
                if (below != null)
                    return below;
            }
            return null;
        }

        static void Type(string rest)
        {
            // The field name may be quoted (a placeholder with spaces): type "App Name" Safari
            string name, text;
            int end = rest.StartsWith("\"", StringComparison.Ordinal) ? rest.IndexOf('"', 1) : -1;
            if (end > 0)
            {
                name = rest.Substring(1, end - 1);
                text = rest.Substring(end + 1).TrimStart();
            }
            else
            {
                var parts = rest.Split(new[] { ' ' }, 2);
                name = parts[0];
                text = parts.Length > 1 ? parts[1] : string.Empty;
            }
            if (name.Length == 0)
            {
                WriteLine("error: type: a field is needed");
                return;
            }
            foreach (var window in VisibleWindows())
            {
                var editable = VisibleViews(window).OfType<NSTextField>().Where(f => f.Editable && !Transparent(f)).ToList();
                for (int i = 0; i < editable.Count; i++)
                {
                    var field = editable[i];
                    if (string.Equals(NibLoader.OutletName(field), name, StringComparison.OrdinalIgnoreCase)
                        || field.PlaceholderString == name || "#" + (i + 1) == name)
                    {
                        WriteLine("typed: " + Quote(text) + " into " + name + " in " + Quote(window.Title));
                        field.Type(text);
                        return;
                    }
                }
            }
            WriteLine("error: type: no editable field " + Quote(name) + " in a visible window");
        }

        // Splits a command's arguments at spaces; "double quotes" keep spaces in one argument.
        static List<string> Arguments(string rest)
        {
            var result = new List<string>();
            int i = 0;
            while (i < rest.Length)
            {
                if (rest[i] == ' ')
                {
                    i++;
                    continue;
                }
                int end;
                if (rest[i] == '"' && (end = rest.IndexOf('"', i + 1)) > 0)
                {
                    result.Add(rest.Substring(i + 1, end - i - 1));
                    i = end + 1;
                    continue;
                }
                end = rest.IndexOf(' ', i);
                if (end < 0)
                    end = rest.Length;
                result.Add(rest.Substring(i, end - i));
                i = end;
            }
            return result;
        }

        // A visible window by title, by "(ClassName)" or by its #N in the `windows` listing.
        static NSWindow FindWindow(string name)
        {
            var windows = VisibleWindows();
            int index;
            if (name.StartsWith("#", StringComparison.Ordinal) && int.TryParse(name.Substring(1), out index) && index >= 1 && index <= windows.Count)
                return windows[index - 1];
            return windows.FirstOrDefault(w => w.Title == name)
                ?? windows.FirstOrDefault(w => "(" + w.Class.Name + ")" == name || w.Class.Name == name);
        }

        static void Mouse(string rest)
        {
            var args = Arguments(rest);
            if (args.Count < 2 || !(args[0] == "enter" || args[0] == "exit" || args[0] == "down"))
            {
                WriteLine("error: mouse: usage: mouse <enter|exit|down> <window> [<control>]");
                return;
            }
            var window = FindWindow(args[1]);
            if (window == null)
            {
                WriteLine("error: mouse: no visible window " + Quote(args[1]));
                return;
            }
            var views = VisibleViews(window).ToList();
            List<NSView> targets;
            if (args.Count > 2)
            {
                var name = args[2];
                var control = views.OfType<NSButton>().FirstOrDefault(b => b.Title == name)
                    ?? views.FirstOrDefault(v => string.Equals(NibLoader.OutletName(v), name.TrimStart('#'), StringComparison.OrdinalIgnoreCase));
                if (control == null)
                {
                    WriteLine("error: mouse: no control " + Quote(name) + " in " + Quote(window.Title));
                    return;
                }
                targets = new List<NSView> { control };
            }
            else
            {
                targets = views.Where(v => !(v is NSControl)).ToList();
            }
            WriteLine("mouse " + args[0] + ": " + Quote(window.Title) + " (" + window.Class.Name + ")" + (args.Count > 2 ? " " + Quote(args[2]) : string.Empty));
            if (args[0] == "down")
            {
                // The click goes to the last view in listing order, not to the view hit-tested
                // under a point as AppKit does.
                var hit = targets.LastOrDefault();
                if (hit != null)
                    hit.MouseDown(new NSEvent(NSEventType.LeftMouseDown));
                return;
            }
            var owners = targets.SelectMany(v => v.TrackingAreas())
                .Where(a => (a.Options & NSTrackingAreaOptions.MouseEnteredAndExited) != 0)
                .Select(a => a.Owner as NSResponder).Where(o => o != null).Distinct().ToList();
            // A named control with no enter/exit tracking area still gets the event here. AppKit
            // sends mouseEntered:/mouseExited: only to the owners of tracking areas.
            if (owners.Count == 0 && args.Count > 2)
                owners.Add(targets[0]);
            foreach (var owner in owners)
            {
                if (args[0] == "enter")
                    owner.MouseEntered(new NSEvent(NSEventType.MouseEntered));
                else
                    owner.MouseExited(new NSEvent(NSEventType.MouseExited));
            }
        }

        static void WindowAction(string rest)
        {
            var args = Arguments(rest);
            var action = args.Count > 0 ? args[0] : string.Empty;
            int numbers = action == "move" || action == "resize" ? 2 : 0;
            float x = 0, y = 0;
            if (!(action == "close" || action == "minimize" || action == "restore" || action == "fullscreen" || numbers == 2)
                || args.Count != 2 + numbers
                || (numbers == 2 && !(float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                    && float.TryParse(args[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y))))
            {
                WriteLine("error: window: usage: window <close|minimize|restore|fullscreen|move X Y|resize W H> <window>");
                return;
            }
            // A minimized window is not in the `windows` listing, so restore also looks among the minimized ones.
            var window = FindWindow(args[1]) ?? (action == "restore"
                ? NSApplication.SharedApplication.Windows.FirstOrDefault(w => w.IsMiniaturized && (w.Title == args[1] || "(" + w.Class.Name + ")" == args[1]))
                : null);
            if (window == null)
            {
                WriteLine("error: window: no visible window " + Quote(args[1]));
                return;
            }
            WriteLine("window " + action + ": " + Quote(window.Title) + " (" + window.Class.Name + ")" + (numbers == 2 ? " " + args[2] + " " + args[3] : string.Empty));
            var frame = window.Frame;
            switch (action)
            {
                case "close":
                    window.PerformClose(window);
                    break;
                case "minimize":
                    window.Miniaturize(window);
                    break;
                case "restore":
                    window.Deminiaturize(window);
                    break;
                case "fullscreen":
                    window.ToggleFullScreen(window);
                    break;
                case "move":
                    window.SetFrame(new System.Drawing.RectangleF(x, y, frame.Width, frame.Height), true);
                    break;
                case "resize":
                    window.SetFrame(new System.Drawing.RectangleF(frame.X, frame.Y, x, y), true);
                    break;
            }
        }

        static void OpenPanel(string rest)
        {
            if (rest.Length == 0)
            {
                WriteLine("error: open-panel: a path (or cancel) is needed");
                return;
            }
            WriteLine(NSOpenPanel.Choose(rest == "cancel" ? null : rest));
        }

        static void Quit(string rest)
        {
            WriteLine("quitting");
            NSApplication.SharedApplication.Terminate(null);
        }
    }
}
