// Replacement for the maker's library (Util.MonoMac.WebKit): the empty argument of a script event that
// carries no data; it crosses to script as an empty object {}.
using MonoMac.Foundation;

namespace Util.MonoMac.WebKit
{
    public class CNJsEventArgs : NSObject
    {
        public static readonly CNJsEventArgs Empty = new CNJsEventArgs();

        public override string ToString()
        {
            return "{}";
        }
    }
}
