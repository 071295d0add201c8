// Replacement for the maker's library (Util.ResourceManagement): the program's resources, read from one
// plain table, `resources.txt` beside the exe (src/resources.txt in the sources). One entry a line:
//     <Enum>.<Member> = <value>          (blank lines and lines starting with # are skipped)
// Values by the enum's attribute:
//     [ResourceStrings]        the text (\n is a line break, \\ a backslash)
//     [ResourceStyledStrings]  the text, then optionally " | " and its style: font=<size> [bold]; color=<colour>
//     [ResourceColors]         #RRGGBB or #RRGGBBAA
//     [ResourceFloats]         a number
//     [ResourceSizes]          <width> x <height>
//     [ResourceImages]         <width> x <height> of the blank placeholder image
// Strings and styled strings get the replacements registered through IResourceRegistrator filled in.
// The application initialises this through CyanApplication.InitResources -> ResourceRegistry.Initialize;
// without that, the table is read on first use.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Util.ResourceManagement
{
    public static class ResourceRegistry
    {
        const string TableFileName = "resources.txt";

        static readonly object gate = new object();
        static Dictionary<string, string> table;
        static string tablePath;

        sealed class Registrator : IResourceRegistrator
        {
            // One store of placeholders for the whole library: Util.Placeholders, which
            // string.PatchPlaceholders() applies too. An empty placeholder is not kept.
            public void RegisterReplacement(string placeholder, string value)
            {
                Placeholders.Register(placeholder, value);
            }
        }

        /// <summary>
        /// Reads the resource table (if not yet read) and lets <paramref name="register"/> register the
        /// replacements of the application's placeholders.
        /// </summary>
        public static void Initialize(Action<IResourceRegistrator> register)
        {
            EnsureLoaded();
            if (register != null)
                register(new Registrator());
        }

        static void EnsureLoaded()
        {
            lock (gate)
            {
                if (table != null)
                    return;
                string path = FindTable();
                table = Parse(path);
                tablePath = path;
            }
        }

        static string FindTable()
        {
            var places = new List<string>();
            places.Add(AppDomain.CurrentDomain.BaseDirectory);
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null)
                places.Add(Path.GetDirectoryName(entry.Location));
            places.Add(Path.GetDirectoryName(typeof(ResourceRegistry).Assembly.Location));
            foreach (string place in places)
            {
                if (string.IsNullOrEmpty(place))
                    continue;
                string candidate = Path.Combine(place, TableFileName);
                if (File.Exists(candidate))
                    return candidate;
            }
            throw new FileNotFoundException("The resource table " + TableFileName + " is in none of: " + string.Join(", ", places), TableFileName);
        }

        static Dictionary<string, string> Parse(string path)
        {
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            int number = 0;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                int equals = line.IndexOf('=');
                if (equals <= 0)
                    throw new FormatException(string.Format("{0}:{1}: expected <Enum>.<Member> = <value>", path, number));
                string key = line.Substring(0, equals).Trim();
                entries[key] = Unescape(line.Substring(equals + 1).Trim());
            }
            return entries;
        }

        static string Unescape(string value)
        {
            if (value.IndexOf('\\') < 0)
                return value;
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    char next = value[++i];
                    sb.Append(next == 'n' ? '\n' : next == 't' ? '\t' : next);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>The raw table value of a resource; throws when the table has none.</summary>
        internal static string Lookup(Enum resource)
        {
            if (resource == null)
                throw new ArgumentNullException("resource");
            EnsureLoaded();
            Type type = resource.GetType();
            string member = resource.ToString();
            string value;
            lock (gate)
            {
                if (table.TryGetValue(type.Name + "." + member, out value) || table.TryGetValue(type.FullName + "." + member, out value))
                    return value;
            }
            throw new KeyNotFoundException(string.Format("The resource {0}.{1} is not in {2}", type.Name, member, tablePath));
        }

        static string ApplyReplacements(string text)
        {
            return Placeholders.Patch(text);
        }

        internal static string GetString(Enum resource)
        {
            return ApplyReplacements(Lookup(resource));
        }

        internal static float GetFloat(Enum resource)
        {
            return ParseFloat(Lookup(resource), resource);
        }

        internal static SizeF GetSize(Enum resource)
        {
            string value = Lookup(resource);
            string[] parts = value.Split(new[] { 'x', 'X', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                throw new FormatException(string.Format("The resource {0} = \"{1}\" is not <width> x <height>", Describe(resource), value));
            return new SizeF(ParseFloat(parts[0], resource), ParseFloat(parts[1], resource));
        }

        /// <summary>Red, green, blue, alpha, each 0..1.</summary>
        internal static float[] GetColor(Enum resource)
        {
            return ParseColor(Lookup(resource), resource);
        }

        /// <summary>A styled string: its text (with replacements), font size, boldness and colour (null when not given).</summary>
        internal static StyledText GetStyledString(Enum resource)
        {
            string value = Lookup(resource);
            var styled = new StyledText { FontSize = 13f };
            int bar = value.LastIndexOf(" | ", StringComparison.Ordinal);
            string text = bar < 0 ? value : value.Substring(0, bar);
            if (bar >= 0)
            {
                foreach (string setting in value.Substring(bar + 3).Split(';'))
                {
                    string s = setting.Trim();
                    if (s.Length == 0)
                        continue;
                    int equals = s.IndexOf('=');
                    string name = equals < 0 ? s : s.Substring(0, equals).Trim();
                    string argument = equals < 0 ? "" : s.Substring(equals + 1).Trim();
                    if (name == "font")
                    {
                        foreach (string word in argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (word == "bold")
                                styled.Bold = true;
                            else
                                styled.FontSize = ParseFloat(word, resource);
                        }
                    }
                    else if (name == "color")
                    {
                        styled.Color = ParseColor(argument, resource);
                    }
                    else
                    {
                        throw new FormatException(string.Format("The resource {0} has an unknown style \"{1}\"", Describe(resource), s));
                    }
                }
            }
            styled.Text = ApplyReplacements(text);
            return styled;
        }

        internal sealed class StyledText
        {
            public string Text;
            public float FontSize;
            public bool Bold;
            public float[] Color;
        }

        static float ParseFloat(string text, Enum resource)
        {
            float value;
            if (!float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException(string.Format("The resource {0}: \"{1}\" is not a number", Describe(resource), text));
            return value;
        }

        static float[] ParseColor(string text, Enum resource)
        {
            string hex = text.Trim();
            uint rgba;
            if (hex.StartsWith("#") && (hex.Length == 7 || hex.Length == 9)
                && uint.TryParse(hex.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgba))
            {
                if (hex.Length == 7)
                    rgba = (rgba << 8) | 0xFF;
                return new[]
                {
                    ((rgba >> 24) & 0xFF) / 255f,
                    ((rgba >> 16) & 0xFF) / 255f,
                    ((rgba >> 8) & 0xFF) / 255f,
                    (rgba & 0xFF) / 255f
                };
            }
            throw new FormatException(string.Format("The resource {0}: \"{1}\" is not a colour #RRGGBB or #RRGGBBAA", Describe(resource), text));
        }

        static string Describe(Enum resource)
        {
            return resource.GetType().Name + "." + resource;
        }
    }
}
