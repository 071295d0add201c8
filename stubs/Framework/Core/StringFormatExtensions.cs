// Replacement for the maker's library (Util.Extensions): string formatting extension.
using System.Globalization;

namespace Util.Extensions
{
    public static class StringFormatExtensions
    {
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
