// Replacement for the maker's library (Util.IO): path, string and file extensions the program calls.
using System;
using System.IO;
using System.Text;

namespace Util.IO
{
    public static class Extensions
    {
        // "~" and "~/..." become the user's home folder; other paths are returned unchanged.
        public static string ExpandTildeInPath(this string path)
        {
            if (path == null)
                return null;
            return HostSettings.ExpandHome(path);
        }

        // Wraps the text in single quotes for a shell-style argument line ('it'\''s' for it's).
        public static string SingleQuote(this string text)
        {
            if (text == null)
                return "''";
            return "'" + text.Replace("'", "'\\''") + "'";
        }

        // Replaces the resource placeholders registered through CyanApplication.InitResources
        // (IResourceRegistrator.RegisterReplacement) with their values.
        public static string PatchPlaceholders(this string text)
        {
            return Placeholders.Patch(text);
        }

        public static string ReadAllText(this FileInfo file)
        {
            return File.ReadAllText(file.FullName, Encoding.UTF8);
        }

        public static void WriteAllText(this FileInfo file, string text)
        {
            string dir = file.DirectoryName;
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(file.FullName, text ?? string.Empty, new UTF8Encoding(false));
            file.Refresh();
        }
    }
}
