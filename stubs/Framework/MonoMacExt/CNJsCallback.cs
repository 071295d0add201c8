// Replacement for the maker's library (Util.MonoMac.WebKit): a script function that the console passes
// where a page would pass a function (`js ... @name`); calling it prints `script callback <name>: <value>`.
using MonoMac.Foundation;

namespace Util.MonoMac.WebKit
{
    public sealed class CNJsCallback : NSObject
    {
        public CNJsCallback(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void Invoke(string value)
        {
            JsConsole.PrintEvent("script callback " + Name + ": " + value);
        }

        public override string ToString()
        {
            return "[function " + Name + "]";
        }
    }
}
