// Replacement for the maker's library (Util.ApplicationManagement, ApplicationInfo): facts about an
// application bundle (a folder, usually `Name.app`), read from its Contents/Info.plist. Only XML property
// lists are read (a binary one counts as unreadable): the top-level <dict>'s CFBundleIdentifier,
// CFBundleName / CFBundleDisplayName and CFBundleShortVersionString / CFBundleVersion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Util.ApplicationManagement
{
    public class ApplicationInfo
    {
        private ApplicationInfo()
        {
        }

        // The bundle's name (CFBundleDisplayName, else CFBundleName, else the folder name without `.app`).
        public string Name { get; private set; }

        // CFBundleIdentifier; empty when the Info.plist has none.
        public string BundleId { get; private set; }

        // The bundle folder's full path.
        public string FullPath { get; private set; }

        // CFBundleShortVersionString, else CFBundleVersion (as written; may be null).
        public string VersionString { get; private set; }

        // The version string read as a Version (0.0 when it isn't one).
        public Version Version { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} ({1}) {2}", Name, BundleId, FullPath);
        }

        // False when the path is not a folder or its Contents/Info.plist is missing or unreadable.
        public static bool TryCreateFromPath(string path, out ApplicationInfo info)
        {
            info = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                var fullPath = Path.GetFullPath(path);
                if (fullPath.Length > 1)
                {
                    fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar);
                }
                if (!Directory.Exists(fullPath))
                {
                    return false;
                }

                var plistPath = Path.Combine(fullPath, "Contents", "Info.plist");
                if (!File.Exists(plistPath))
                {
                    return false;
                }

                var values = ReadPlistStrings(plistPath);
                if (values == null)
                {
                    return false;
                }

                var name = Get(values, "CFBundleDisplayName") ?? Get(values, "CFBundleName")
                           ?? Path.GetFileNameWithoutExtension(fullPath);
                var versionString = Get(values, "CFBundleShortVersionString") ?? Get(values, "CFBundleVersion");

                info = new ApplicationInfo
                {
                    Name = name,
                    BundleId = Get(values, "CFBundleIdentifier") ?? string.Empty,
                    FullPath = fullPath,
                    VersionString = versionString,
                    Version = ParseVersion(versionString)
                };
                return true;
            }
            catch (Exception)
            {
                info = null;
                return false;
            }
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }

        private static Version ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new Version(0, 0);
            }
            // Keep the leading dotted numbers ("1.2.3 (45)" -> 1.2.3).
            var end = 0;
            while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.'))
            {
                end++;
            }
            var numbers = text.Substring(0, end).Trim('.');
            if (numbers.IndexOf('.') < 0 && numbers.Length > 0)
            {
                numbers += ".0";
            }
            Version version;
            return Version.TryParse(numbers, out version) ? version : new Version(0, 0);
        }

        // The string values (and integers/reals as text) of the top-level dictionary, or null when the
        // file is not an XML property list.
        internal static Dictionary<string, string> ReadPlistStrings(string plistPath)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreWhitespace = true
            };

            var document = new XmlDocument();
            try
            {
                using (var reader = XmlReader.Create(plistPath, settings))
                {
                    document.Load(reader);
                }
            }
            catch (XmlException)
            {
                return null;
            }

            var root = document.DocumentElement;
            if (root == null || root.Name != "plist")
            {
                return null;
            }
            XmlElement dict = null;
            foreach (XmlNode node in root.ChildNodes)
            {
                var element = node as XmlElement;
                if (element != null && element.Name == "dict")
                {
                    dict = element;
                    break;
                }
            }
            if (dict == null)
            {
                return null;
            }

            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            string key = null;
            foreach (XmlNode node in dict.ChildNodes)
            {
                var element = node as XmlElement;
                if (element == null)
                {
                    continue;
                }
                if (element.Name == "key")
                {
                    key = element.InnerText;
                    continue;
                }
                if (key != null)
                {
                    switch (element.Name)
                    {
                        case "string":
                        case "integer":
                        case "real":
                        case "date":
                            values[key] = element.InnerText;
                            break;
                        case "true":
                        case "false":
                            values[key] = element.Name;
                            break;
                    }
                }
                key = null;
            }
            return values;
        }
    }
}
