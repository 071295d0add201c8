// Replacement for the maker's library (Util): the maker's console facade (ChatEnums.cs aliases
// `Console = Util.Console`). It writes to the process console. Inside the Util.* namespaces this name
// hides System.Console, so it forwards what such code would use.
using System.IO;

namespace Util
{
    public static class Console
    {
        public static TextWriter Out { get { return System.Console.Out; } }

        public static TextWriter Error { get { return System.Console.Error; } }

        public static void WriteLine() { System.Console.WriteLine(); }

        public static void WriteLine(string value) { System.Console.WriteLine(value); }

        public static void WriteLine(string format, params object[] args) { System.Console.WriteLine(format, args); }

        public static void Write(string value) { System.Console.Write(value); }
    }
}
