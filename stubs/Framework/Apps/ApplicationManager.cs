// Replacement for the maker's library (Util.ApplicationManagement, ApplicationManager): lists the
// application bundles under a folder, walking the file system (no bundle database here).
using System;
using System.Collections.Generic;
using System.IO;

namespace Util.ApplicationManagement
{
    public static class ApplicationManager
    {
        // The full paths of the `.app` folders under the directory, down to `depth` levels (1 = its
        // direct children). A bundle's inside is not searched. Unreadable folders are skipped; a missing
        // directory gives an empty list.
        public static string[] GetInstalledApplicationNamesFast(string directory, int depth)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(directory) || depth < 1)
            {
                return result.ToArray();
            }

            string root;
            try
            {
                root = Path.GetFullPath(directory);
                if (root.Length > 1)
                {
                    root = root.TrimEnd(Path.DirectorySeparatorChar);
                }
            }
            catch (Exception)
            {
                return result.ToArray();
            }
            Collect(root, depth, result);
            return result.ToArray();
        }

        private static void Collect(string folder, int depth, List<string> result)
        {
            string[] children;
            try
            {
                if (!Directory.Exists(folder))
                {
                    return;
                }
                children = Directory.GetDirectories(folder);
            }
            catch (Exception)
            {
                return;
            }
            Array.Sort(children, StringComparer.Ordinal);

            foreach (var child in children)
            {
                if (child.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(child);
                }
                else if (depth > 1)
                {
                    Collect(child, depth - 1, result);
                }
            }
        }
    }
}
