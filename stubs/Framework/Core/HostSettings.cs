// Replacement for the maker's library (Util): the host settings file. The maker's library read its
// configuration from the product's bundle and defaults; here one plain file holds it: TrayAgent.settings
// beside the program (or the file the environment variable TRAYAGENT_SETTINGS names), lines `Key=Value`,
// `#` comments. Option defaults may be given as `/Name`, `/Name=value`, `/Name:value` or
// `Option.Name=value` lines (see ExternalFieldManager).
using System;
using System.Collections.Generic;
using System.IO;

namespace Util
{
    public static class HostSettings
    {
        public const string EnvironmentVariable = "TRAYAGENT_SETTINGS";
        public const string FileName = "TrayAgent.settings";

        static readonly object gate = new object();
        static Dictionary<string, string> values;
        static List<string> optionLines;
        static int generation;

        // Counts the reloads, so that what was derived from the settings (log file) can be redone.
        internal static int Generation
        {
            get { lock (gate) return generation; }
        }

        // The settings file in use (it need not exist).
        public static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(EnvironmentVariable);
                if (!string.IsNullOrWhiteSpace(path))
                    return ExpandHome(path.Trim());
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            }
        }

        // The value of a key, or the default when the key is missing or blank.
        public static string Get(string key, string defaultValue = null)
        {
            EnsureLoaded();
            lock (gate)
            {
                string value;
                if (values.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
                    return value;
                return defaultValue;
            }
        }

        public static int GetInt(string key, int defaultValue)
        {
            int value;
            return int.TryParse(Get(key), out value) ? value : defaultValue;
        }

        // The option lines of the file, normalized to `/Name` or `/Name:value`.
        public static IList<string> OptionArguments
        {
            get
            {
                EnsureLoaded();
                lock (gate)
                    return optionLines.ToArray();
            }
        }

        // The folder of the agent's own data: registry file, statistics file, log file.
        public static string DataDirectory
        {
            get
            {
                string dir = Get("DataDirectory", "~/.local/share/TrayAgent");
                dir = ExpandHome(dir);
                if (!Path.IsPathRooted(dir))
                    dir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(FilePath)), dir);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // The base URL of every server (this machine), always ending with '/'.
        public static string ServerBaseUrl
        {
            get
            {
                string url = Get("ServerBaseUrl", "http://127.0.0.1:8080/");
                return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
            }
        }

        // Reads the file again (ExternalFieldManager.Initialize(true) does this; a test that changes
        // TRAYAGENT_SETTINGS in its own process calls it too).
        public static void Reload()
        {
            lock (gate)
            {
                values = null;
                optionLines = null;
                generation++;
            }
            EnsureLoaded();
        }

        static void EnsureLoaded()
        {
            lock (gate)
            {
                if (values != null)
                    return;
                var newValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var newOptions = new List<string>();
                string path = FilePath;
                if (File.Exists(path))
                {
                    foreach (string raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                            continue;
                        if (line.StartsWith("/", StringComparison.Ordinal))
                        {
                            // `/Name=value` is written as `/Name:value`, the command-line form.
                            int eq = line.IndexOf('=');
                            int colon = line.IndexOf(':');
                            if (eq > 0 && (colon < 0 || eq < colon))
                                line = line.Substring(0, eq).TrimEnd() + ":" + line.Substring(eq + 1).TrimStart();
                            newOptions.Add(line);
                            continue;
                        }
                        int sep = line.IndexOf('=');
                        if (sep <= 0)
                            continue;
                        string key = line.Substring(0, sep).Trim();
                        string value = line.Substring(sep + 1).Trim();
                        if (key.StartsWith("Option.", StringComparison.OrdinalIgnoreCase))
                        {
                            newOptions.Add("/" + key.Substring("Option.".Length) + ":" + value);
                            continue;
                        }
                        newValues[key] = value;
                    }
                }
                values = newValues;
                optionLines = newOptions;
            }
        }

        internal static string ExpandHome(string path)
        {
            if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal))
            {
                string home = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home))
                    home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return home + path.Substring(1);
            }
            return path;
        }
    }
}
