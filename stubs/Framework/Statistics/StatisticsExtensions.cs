// Replacement for the maker's library (Util.Statistics): text helpers of the statistics records.
using Util.Remoting;

namespace Util.Statistics
{
    public static class StatisticsExtensions
    {
        // The text with JSON string escapes (without the surrounding quotes), for JSON templates.
        public static string EscapeForJson(this string text)
        {
            if (text == null)
                return string.Empty;
            string quoted = PayloadJson.Quote(text);
            return quoted.Substring(1, quoted.Length - 2);
        }
    }
}
