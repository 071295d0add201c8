// Stand-in for MonoMac (WebKit): the console's view of web pages. The verb `dom <window title> <#id|.class>`
// stands in for the mouse on a page: it finds a visible window holding a web view, finds the element and
// dispatches a "click" DomMouseEvent to the listeners the program added. A link whose default action was not
// prevented is followed in its frame, as WebKit does without a policy delegate. The window lines of the
// console also list the texts of a web view's page, and each finished or failed page load prints one line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.Host;

namespace MonoMac.WebKit
{
    static class DomConsole
    {
        const string Usage = "dom <window> <#id|.class> click a page element in a window's web view; <window> is its title, (Class), \"\" (the only one with a web view) or N (the Nth); e.g. dom \"\" #buy";
        static int registered;

        internal static void EnsureRegistered()
        {
            if (System.Threading.Interlocked.Exchange(ref registered, 1) != 0)
                return;
            HostConsole.Register("dom", Usage, Run);
            HostConsole.RegisterViewTexts(PageTexts);
        }

        // One line when a page has loaded (or failed to), so that the console knows when `dom` can reach it.
        internal static void PageLoaded(WebView view, string url, NSError error)
        {
            var window = view.Window;
            string where = window == null ? " (the web view is in no window)" : " in \"" + window.Title + "\"";
            HostConsole.WriteLine(error == null ? "page loaded: " + url + where : "page failed" + where + ": " + error);
        }

        // The texts of the page shown in a web view: the non-blank text nodes of its body.
        static IEnumerable<string> PageTexts(NSView view)
        {
            var webView = view as WebView;
            var document = webView == null ? null : webView.MainFrame.DomDocument;
            var body = document == null ? null : document.body;
            if (body == null)
                return null;
            var texts = new List<string>();
            foreach (XmlNode node in body.Xml.SelectNodes(".//text()"))
            {
                var parent = node.ParentNode.LocalName.ToLowerInvariant();
                var text = string.Join(" ", node.Value.Split(new[] { ' ', '\t', '\r', '\n', '\u00a0' }, StringSplitOptions.RemoveEmptyEntries));
                if (text.Length > 0 && parent != "script" && parent != "style")
                    texts.Add(text);
            }
            return texts;
        }

        static void Run(string args)
        {
            int split = args.LastIndexOfAny(new[] { ' ', '\t' });
            string selector = split < 0 ? args : args.Substring(split + 1);
            string title = split < 0 ? "" : args.Substring(0, split).Trim();
            if (title.Length >= 2 && title[0] == '"' && title[title.Length - 1] == '"')
                title = title.Substring(1, title.Length - 2);
            if (selector.Length < 2 || (selector[0] != '#' && selector[0] != '.'))
            {
                HostConsole.WriteLine("error: dom: usage: " + Usage);
                return;
            }
            string error;
            var window = FindWindow(title, out error);
            if (window == null)
            {
                HostConsole.WriteLine("error: dom: " + error);
                return;
            }
            WebView view = null;
            DomElement element = null;
            foreach (var candidate in WebViewsIn(window).Where(v => v.MainFrame.DomDocument != null))
            {
                view = view ?? candidate;
                element = Find(candidate.MainFrame.DomDocument, selector);
                if (element != null)
                {
                    view = candidate;
                    break;
                }
            }
            if (view == null)
            {
                HostConsole.WriteLine("error: dom: the web view in \"" + window.Title + "\" has no page loaded");
                return;
            }
            if (element == null)
            {
                HostConsole.WriteLine("error: dom: no element " + selector + " in " + view.MainFrame.Url);
                return;
            }
            var click = new DomMouseEvent("click", true, true, null);
            bool performDefault = element.DispatchEvent(click);
            HostConsole.WriteLine(string.Format("dom: clicked {0} in \"{1}\": {2} listener(s) ran{3}",
                element, window.Title, click.ListenersRun, performDefault ? "" : ", default prevented"));
            foreach (var ex in click.Errors)
            {
                HostConsole.WriteLine("dom: a listener failed: " + ex.GetType().Name + ": " + ex.Message);
                Console.Error.WriteLine(ex);
            }
            if (performDefault)
                FollowLink(view, element);
        }

        // By title (exact, then ignoring case) or "(ClassName)", else by number N (1-based, among the visible windows holding
        // a web view, in the order they were made), else with an empty title the only such window.
        static NSWindow FindWindow(string title, out string error)
        {
            error = null;
            var windows = NSApplication.SharedApplication.Windows.Where(w => w.IsVisible && WebViewsIn(w).Count > 0).ToList();
            var match = windows.FirstOrDefault(w => (w.Title ?? "") == title)
                ?? windows.FirstOrDefault(w => string.Equals(w.Title ?? "", title, StringComparison.OrdinalIgnoreCase))
                ?? windows.FirstOrDefault(w => "(" + w.Class.Name + ")" == title);
            int number;
            if (match == null && int.TryParse(title, out number) && number >= 1 && number <= windows.Count)
                match = windows[number - 1];
            if (match == null && title.Length == 0 && windows.Count == 1)
                match = windows[0];
            if (match == null)
                error = windows.Count == 0 ? "no visible window has a web view"
                    : "no visible window with a web view matches \"" + title + "\"; there are: "
                        + string.Join(", ", windows.Select((w, i) => (i + 1) + " \"" + w.Title + "\""));
            return match;
        }

        static List<WebView> WebViewsIn(NSWindow window)
        {
            return WebView.Instances.Where(v => v.Window == window).ToList();
        }

        static DomElement Find(DomDocument document, string selector)
        {
            string name = selector.Substring(1);
            if (selector[0] == '#')
                return document.GetElementById(name);
            return document.GetElementsByClassName(name).FirstOrDefault() as DomElement;
        }

        // The default action of a click: follow the nearest enclosing <a href> in the same frame.
        static void FollowLink(WebView view, DomElement element)
        {
            DomElement link = null;
            for (DomNode node = element; node != null && link == null; node = node.ParentNode)
            {
                var candidate = node as DomElement;
                if (candidate != null && candidate.TagName == "A" && candidate.HasAttribute("href"))
                    link = candidate;
            }
            if (link == null)
                return;
            string href = link.GetAttribute("href").Trim();
            if (href.Length == 0 || href.StartsWith("#") || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                HostConsole.WriteLine("dom: link \"" + href + "\" stays on the page");
                return;
            }
            Uri baseUri, target;
            bool valid = Uri.TryCreate(view.MainFrame.Url ?? "", UriKind.Absolute, out baseUri)
                ? Uri.TryCreate(baseUri, href, out target)
                : Uri.TryCreate(href, UriKind.Absolute, out target);
            if (!valid)
            {
                HostConsole.WriteLine("error: dom: link \"" + href + "\" is not a valid URL");
                return;
            }
            string frameTarget = link.GetAttribute("target");
            if (frameTarget.Length > 0 && frameTarget != "_self" && frameTarget != "_top" && frameTarget != "_parent")
            {
                HostConsole.WriteLine("dom: link " + target.AbsoluteUri + " asks for a new window; the web view has no UI delegate that makes one, nothing opened");
                return;
            }
            HostConsole.WriteLine("dom: following link " + target.AbsoluteUri);
            view.MainFrame.LoadRequest(new NSUrlRequest(new NSUrl(target.AbsoluteUri)));
        }
    }
}
