// Replacement for the maker's library (Util.Cyan): the product's registry (on macOS the product's
// preferences). Here one file in the data directory, registry.txt, one value a line:
// `<RegistryValueKind>\t<name>\t<value>` with \\, \t, \n escaped; DWord values are read back as int,
// QWord as long, String/ExpandString as string, MultiString as string[] (joined by \0), Binary as
// byte[] (base64). Every write rewrites the file (through a temporary file); a read sees changes that
// another process made to the file. The line `#created\t<ISO time>` records when the store was made.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Util.IO;

namespace Util.Cyan
{
    /// <summary>
    /// Each reading or writing member takes the one static gate, which all instances share, and
    /// calls Load first. Load rereads the file only when its last-write time differs from the time
    /// it remembered. SetValue and a first CreationTime read then call Save, which writes path.tmp,
    /// swaps it in and records the new write time, so the next Load does not reread the store's own
    /// write. Shared builds a new store whenever DataDirectory points elsewhere, so values cached
    /// for the old path are dropped.
    /// </summary>
    public sealed class ProductRegistry
    {
        static readonly object gate = new object();
        static ProductRegistry shared;

        readonly string path;
        readonly Dictionary<string, KeyValuePair<RegistryValueKind, object>> values =
            new Dictionary<string, KeyValuePair<RegistryValueKind, object>>(StringComparer.Ordinal);
        DateTime loadedStamp = DateTime.MinValue;
        bool loaded;
        DateTime? created;

        public ProductRegistry(string path)
        {
            this.path = path;
        }

        // The store in the data directory (the settings' DataDirectory of the moment).
        public static ProductRegistry Shared
        {
            get
            {
                string file = Path.Combine(HostSettings.DataDirectory, FileName);
                lock (gate)
                {
                    if (shared == null || shared.path != file)
                        shared = new ProductRegistry(file);
                    return shared;
                }
            }
        }

        public const string FileName = "registry.txt";

        public string FilePath
        {
            get { return path; }
        }

        public DateTime? CreationTime
        {
            get
            {
                lock (gate)
                {
                    Load();
                    if (!created.HasValue)
                    {
                        created = DateTime.UtcNow;
                        Save();
                    }
                    return created;
                }
            }
        }

        public object GetValue(string name)
        {
            lock (gate)
            {
                Load();
                KeyValuePair<RegistryValueKind, object> entry;
                return values.TryGetValue(name ?? string.Empty, out entry) ? entry.Value : null;
            }
        }

        public RegistryValueKind? GetKind(string name)
        {
            lock (gate)
            {
                Load();
                KeyValuePair<RegistryValueKind, object> entry;
                return values.TryGetValue(name ?? string.Empty, out entry) ? entry.Key : (RegistryValueKind?)null;
            }
        }

        public void SetValue(string name, object value, RegistryValueKind kind)
        {
            lock (gate)
            {
                Load();
                if (value == null)
                    values.Remove(name ?? string.Empty);
                else
                    values[name ?? string.Empty] = new KeyValuePair<RegistryValueKind, object>(kind, Normalize(value, kind));
                if (!created.HasValue)
                    created = DateTime.UtcNow;
                Save();
            }
        }

        public IDictionary<string, object> Snapshot()
        {
            lock (gate)
            {
                Load();
                return values.ToDictionary(p => p.Key, p => p.Value.Value);
            }
        }

        static object Normalize(object value, RegistryValueKind kind)
        {
            switch (kind)
            {
                case RegistryValueKind.DWord:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case RegistryValueKind.MultiString:
                    return value as string[] ?? new[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
                case RegistryValueKind.Binary:
                    return value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        void Load()
        {
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (loaded && stamp == loadedStamp)
                return;
            loaded = true;
            values.Clear();
            created = null;
            loadedStamp = stamp;
            if (stamp == DateTime.MinValue)
                return;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Length == 0)
                    continue;
                string[] parts = line.Split('\t');
                if (parts[0] == "#created" && parts.Length >= 2)
                {
                    DateTime when;
                    if (DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when))
                        created = when;
                    continue;
                }
                RegistryValueKind kind;
                if (parts.Length < 3 || !Enum.TryParse(parts[0], out kind))
                {
                    Log.Warn("registry: line skipped: " + line);
                    continue;
                }
                string name = Unescape(parts[1]);
                string text = Unescape(parts[2]);
                object value;
                try
                {
                    switch (kind)
                    {
                        case RegistryValueKind.DWord:
                            value = int.Parse(text, CultureInfo.InvariantCulture);
                            break;
                        case RegistryValueKind.QWord:
                            value = long.Parse(text, CultureInfo.InvariantCulture);
                            break;
                        case RegistryValueKind.MultiString:
                            value = text.Split('\0');
                            break;
                        case RegistryValueKind.Binary:
                            value = Convert.FromBase64String(text);
                            break;
                        default:
                            value = text;
                            break;
                    }
                }
                catch (FormatException)
                {
                    Log.Warn("registry: bad value skipped: " + line);
                    continue;
                }
                values[name] = new KeyValuePair<RegistryValueKind, object>(kind, value);
            }
        }

        void Save()
        {
            var sb = new StringBuilder();
            if (created.HasValue)
                sb.Append("#created\t").Append(created.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)).Append('\n');
            foreach (var pair in values.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                string text;
                object value = pair.Value.Value;
                switch (pair.Value.Key)
                {
                    case RegistryValueKind.DWord:
                    case RegistryValueKind.QWord:
                        text = Convert.ToString(value, CultureInfo.InvariantCulture);
                        break;
                    case RegistryValueKind.MultiString:
                        text = string.Join("\0", (string[])value);
                        break;
                    case RegistryValueKind.Binary:
                        text = Convert.ToBase64String((byte[])value);
                        break;
                    default:
                        text = (string)value;
                        break;
                }
                sb.Append(pair.Value.Key).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(Escape(text)).Append('\n');
            }
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string temp = path + ".tmp";
            File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                try
                {
                    File.Replace(temp, path, null);
                }
                catch (PlatformNotSupportedException)
                {
                    File.Delete(path);
                    File.Move(temp, path);
                }
            }
            else
            {
                File.Move(temp, path);
            }
            loadedStamp = File.GetLastWriteTimeUtc(path);
        }

        static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\0", "\\0");
        }

        static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0)
                return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = text[++i];
                switch (n)
                {
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case '0': sb.Append('\0'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
