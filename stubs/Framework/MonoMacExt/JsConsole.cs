// Replacement for the maker's library (Util.MonoMac.WebKit): the console verb `js <path> [args...]`, which
// stands in for a page script. The path starts with a key the program set on a web view's window script
// object (e.g. Executer, set by the chat page's frame load delegate) and walks the script names of
// CNJsObject members: `js Executer.app.chat.state` reads a property, `js Executer.app.chat.openUrl
// "http://x"` calls a method. Arguments are JSON values (strings, numbers, true/false/null; objects and
// arrays are passed as their JSON text, as a page passes JSON.stringify(...)); a bare word is a string;
// `@name` is a script function that prints `script callback <name>: <value>` when called.
// Printed: `js <path> -> <value>` (undefined for a method with no result), then the script events the
// call raised (`script event <name>: <data>`), or `js: <error>`.
// A page subscribes to an event by reading its property, which makes the event object: do the same with
// `js Executer.app.chat.onChatStateChanged` before expecting its `script event` lines (the program skips
// raising an event nobody subscribed to); `js <event path>.addListener @name` adds a listener function.
// A key that is a hidden (empty) string is written as an empty first segment: `js .info "text"`.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using MonoMac.Foundation;
using MonoMac.Host;
using MonoMac.WebKit;

namespace Util.MonoMac.WebKit
{
    internal static class JsConsole
    {
        const string Usage = "js <path> [json args...]  call a method or read a property of a page's script objects (`js` alone lists them); e.g. js Executer.app.chat.state, js Executer.app.chat.openUrl \"http://127.0.0.1/\"";
        static int registered;

        [ThreadStatic]
        static List<string> captured;

        /// <summary>Adds the `js` verb to the console (done when the first script object is made; idempotent).</summary>
        internal static void EnsureRegistered()
        {
            if (System.Threading.Interlocked.Exchange(ref registered, 1) == 0)
                HostConsole.Register("js", Usage, Run);
        }

        internal static void Print(string line)
        {
            HostConsole.WriteLine(line);
        }

        /// <summary>An event line: held back while a `js` call runs on this thread, so it follows the call's result.</summary>
        internal static void PrintEvent(string line)
        {
            if (captured != null)
                captured.Add(line);
            else
                HostConsole.WriteLine(line);
        }

        static void Run(string arguments)
        {
            arguments = (arguments ?? "").Trim();
            if (arguments.Length == 0)
            {
                ListRoots();
                return;
            }
            int split = 0;
            while (split < arguments.Length && !char.IsWhiteSpace(arguments[split]))
                split++;
            string path = arguments.Substring(0, split);
            List<string> tokens;
            string error;
            if (!Tokenize(arguments.Substring(split), out tokens, out error))
            {
                Print("js: " + error);
                return;
            }
            var events = new List<string>();
            captured = events;
            string result;
            try
            {
                result = Evaluate(path, tokens.Select(ToScriptArgument).ToArray());
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                result = null;
                error = ex is ScriptPathException ? ex.Message : ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                captured = null;
            }
            Print(result != null ? "js " + path + " -> " + result : "js: " + path + ": " + error);
            foreach (var line in events)
                Print(line);
        }

        static void ListRoots()
        {
            var views = WebView.Instances;
            int shown = 0;
            foreach (var view in views)
            {
                var window = view.WindowScriptObject;
                if (window == null)
                    continue;
                Print("js: " + (view.MainFrameUrl ?? "(no page)") + ": " + string.Join(", ", window.Keys.Select(k => k.Length == 0 ? "(hidden key)" : k)));
                shown++;
            }
            if (shown == 0)
                Print("js: no web view has a page with script objects");
        }

        // Walks the path and returns the display form of what comes back; throws with a message on error.
        static string Evaluate(string path, NSObject[] arguments)
        {
            string[] segments = path.Split('.');
            NSObject current = Root(segments[0]);
            string walked = segments[0];
            for (int i = 1; i < segments.Length; i++)
            {
                string name = segments[i];
                bool last = i == segments.Length - 1;
                var scriptObject = current as CNJsObject;
                if (scriptObject != null)
                {
                    var members = scriptObject.ScriptMembers;
                    var method = members.Method(name);
                    if (method != null)
                    {
                        if (!last)
                            throw new ScriptPathException(walked + "." + name + " is a method; it has no members");
                        return Call(scriptObject, name, method, arguments);
                    }
                    var property = members.Property(name);
                    if (property == null)
                        throw new ScriptPathException(string.Format("{0} ({1}) has no member \"{2}\"; it has: {3}",
                            walked, ScriptValues.ClassName(scriptObject.GetType()), name, string.Join(", ", members.Names)));
                    current = property.GetValue(scriptObject) as NSObject;
                }
                else if (current is WebScriptObject)
                {
                    current = ((WebScriptObject)current).ValueForKey(new NSString(name));
                }
                else
                {
                    throw new ScriptPathException(walked + " is " + ScriptValues.Display(current) + "; it has no member \"" + name + "\"");
                }
                walked += "." + name;
            }
            if (arguments.Length > 0)
                throw new ScriptPathException(walked + " is not a method; it takes no arguments");
            return ScriptValues.Display(current);
        }

        static NSObject Root(string key)
        {
            var views = WebView.Instances;
            for (int i = views.Length - 1; i >= 0; i--)
            {
                var window = views[i].WindowScriptObject;
                if (window != null && window.Keys.Contains(key))
                    return window.ValueForKey(new NSString(key));
            }
            var keys = views.Where(v => v.WindowScriptObject != null)
                .SelectMany(v => v.WindowScriptObject.Keys)
                .Select(k => k.Length == 0 ? "(hidden key: empty first segment)" : k)
                .Distinct().ToArray();
            throw new ScriptPathException(string.Format("no web view's window object has \"{0}\"{1}", key,
                keys.Length == 0 ? " (no page has script objects yet)" : "; there are: " + string.Join(", ", keys)));
        }

        static string Call(CNJsObject target, string name, MethodInfo method, NSObject[] arguments)
        {
            var parameters = method.GetParameters();
            if (parameters.Length != arguments.Length)
                throw new ScriptPathException(string.Format("{0} takes {1} argument(s), {2} given",
                    ScriptMembers.Signature(name, method), parameters.Length, arguments.Length));
            object result = method.Invoke(target, arguments.Cast<object>().ToArray());
            if (method.ReturnType == typeof(void))
                return "undefined";
            return ScriptValues.Display(result);
        }

        sealed class ScriptPathException : Exception
        {
            public ScriptPathException(string message) : base(message)
            {
            }
        }

        static NSObject ToScriptArgument(string token)
        {
            if (token.StartsWith("@") && token.Length > 1)
                return new CNJsCallback(token.Substring(1));
            object value;
            try
            {
                value = new JavaScriptSerializer().DeserializeObject(token);
            }
            catch (ArgumentException)
            {
                return new NSString(token);
            }
            catch (InvalidOperationException)
            {
                return new NSString(token);
            }
            if (value == null)
                return null;
            var s = value as string;
            if (s != null)
                return new NSString(s);
            if (value is bool)
                return NSNumber.FromBoolean((bool)value);
            if (value is int || value is long || value is decimal || value is double)
                return new NSNumber(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
            return new NSString(token);
        }

        // Splits the arguments into JSON values: "strings" (with escapes), {objects} and [arrays]
        // (brackets matched outside strings), and bare words up to the next blank.
        static bool Tokenize(string text, out List<string> tokens, out string error)
        {
            tokens = new List<string>();
            error = null;
            int i = 0;
            while (true)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                    i++;
                if (i >= text.Length)
                    return true;
                int start = i;
                char c = text[i];
                if (c == '"' || c == '{' || c == '[')
                {
                    int depth = 0;
                    bool inString = false;
                    for (; i < text.Length; i++)
                    {
                        char d = text[i];
                        if (inString)
                        {
                            if (d == '\\')
                                i++;
                            else if (d == '"')
                            {
                                inString = false;
                                if (depth == 0)
                                {
                                    i++;
                                    break;
                                }
                            }
                        }
                        else if (d == '"')
                            inString = true;
                        else if (d == '{' || d == '[')
                            depth++;
                        else if (d == '}' || d == ']')
                        {
                            depth--;
                            if (depth == 0)
                            {
                                i++;
                                break;
                            }
                        }
                    }
                    if (inString || depth != 0 || (i > text.Length))
                    {
                        error = "unterminated argument: " + text.Substring(start);
                        return false;
                    }
                }
                else
                {
                    while (i < text.Length && !char.IsWhiteSpace(text[i]))
                        i++;
                }
                tokens.Add(text.Substring(start, Math.Min(i, text.Length) - start));
            }
        }
    }
}
