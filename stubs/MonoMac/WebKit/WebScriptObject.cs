// Stand-in for MonoMac (WebKit): WebScriptObject, a script-side object (the window object of a frame, and the
// base of the DOM). It keeps the objects the program exposes to the page, by key, in the order they were set.
using System.Collections.Generic;
using MonoMac.Foundation;

namespace MonoMac.WebKit
{
    public class WebScriptObject : NSObject
    {
        readonly List<string> keys = new List<string>();
        readonly Dictionary<string, NSObject> exposed = new Dictionary<string, NSObject>();

        public override void SetValueForKey(NSObject value, NSString key)
        {
            string name = key == null ? "" : key.ToString();
            if (!exposed.ContainsKey(name))
                keys.Add(name);
            exposed[name] = value;
        }

        public override NSObject ValueForKey(NSString key)
        {
            NSObject value;
            exposed.TryGetValue(key == null ? "" : key.ToString(), out value);
            return value;
        }

        /// <summary>The keys set on this object, in the order they were first set (host hook for the script bridge).</summary>
        public string[] Keys { get { return keys.ToArray(); } }
    }
}
