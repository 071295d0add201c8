// Replacement for the maker's library (Util): the table of text placeholders and their values that the
// application registers at start (MainApplication.RegisterResourceReplacements through
// CyanApplication.InitResources) and that PatchPlaceholders applies.
using System;
using System.Collections.Generic;

namespace Util
{
    public static class Placeholders
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, string> replacements = new Dictionary<string, string>(StringComparer.Ordinal);

        public static void Register(string placeholder, string value)
        {
            // A blank placeholder would match everywhere; it is not kept.
            if (string.IsNullOrEmpty(placeholder))
                return;
            lock (gate)
                replacements[placeholder] = value ?? string.Empty;
        }

        public static string Patch(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            lock (gate)
            {
                foreach (var pair in replacements)
                    text = text.Replace(pair.Key, pair.Value);
            }
            return text;
        }
    }
}
