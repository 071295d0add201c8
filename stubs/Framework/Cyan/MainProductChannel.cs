// Replacement for the maker's library (Util.Cyan): the way out to the main product. The main product is
// another program that is not here, so each message to it is printed as one console line
// `main product <- <Member> <arguments>` (strings as JSON string literals, objects as PayloadJson) and
// logged.
using Util.IO;

namespace Util.Cyan
{
    public static class MainProductChannel
    {
        public const string Prefix = "main product <- ";

        public static void Send(string what)
        {
            Log.Info(Prefix + what);
            global::MonoMac.Host.HostConsole.WriteLine(Prefix + what);
        }
    }
}
