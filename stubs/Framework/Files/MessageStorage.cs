// Replacement for the maker's library (GSClient, MessageStorage<T>): the results the main product's
// plugins leave on disk, read back by plugin (and operation). The main product (another program, not
// here) writes them; this class only reads. On-disk format (this replacement's own), under the folder
// the storage is given (the agent passes ServiceStateStorageDirPath):
//   <folder>/<plugin>/event.json                   the plugin's last T (for the agent an AppEvent), as
//                                                  JSON in the form of the GS messages (Util.Remoting.
//                                                  PayloadJson: one member per field, "$type" naming a
//                                                  derived class), UTF-8
//   <folder>/<plugin>/operations/<operation>.json  the JSON the plugin wrote for that operation, UTF-8;
//                                                  handed back as text, not interpreted
// <plugin> and <operation> are the names as given, with characters that can't be in a file name
// escaped as %XX (Uri.EscapeDataString). Example of an event.json for a plugin "Cleaner":
//   {"timeUtc":"2026-12-13T10:00:00Z","app":{"Name":"Product","Id":1234},
//    "actor":{"$type":"PluginActorInfo","actor":"Plugin","name":"Cleaner"},
//    "action":{"$type":"PluginActionInfo","type":"Scan","operation":"Scan","prevState":"Idle","state":"Done"},
//    "result":{"$type":"PluginResultInfo","size":1048576,"count":12}}
// A missing file is "nothing stored" (the Try methods fail with ok = true); a file that can't be read or
// parsed fails with ok = false.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Util.IO;
using Util.Remoting;

namespace GSClient
{
    public class MessageStorage<T> where T : class
    {
        public const string EventFileName = "event.json";
        public const string OperationsFolderName = "operations";
        public const string JsonExtension = ".json";

        private readonly string directoryPath;

        public MessageStorage(string directoryPath)
        {
            this.directoryPath = directoryPath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(this.directoryPath))
            {
                Log.Warn("MessageStorage<" + typeof(T).Name + ">: no folder given; nothing can be read");
            }
        }

        public string DirectoryPath
        {
            get { return directoryPath; }
        }

        // The plugin's last T. False when nothing is stored (ok true) or it can't be read (ok false).
        public bool TryLoad(string plugin, out T value, out bool ok)
        {
            value = null;
            string text;
            if (!TryRead(EventFilePath(plugin), out text, out ok) || text == null)
            {
                return false;
            }
            try
            {
                value = PayloadJson.Deserialize<T>(text, PayloadJson.DefaultKnownTypes(typeof(T)));
            }
            catch (Exception ex)
            {
                Log.Warn(string.Format("MessageStorage: the stored {0} of '{1}' can't be read: {2}", typeof(T).Name, plugin, ex.Message));
                value = null;
            }
            ok = value != null;
            return ok;
        }

        // The JSON the plugin stored for the operation, or null when there is none (ok true) or it can't
        // be read (ok false).
        public string TryLoadJson(string plugin, string operation, out bool ok)
        {
            string text;
            TryRead(OperationFilePath(plugin, operation), out text, out ok);
            return text;
        }

        // A line describing the folder and what is stored in it.
        public string DebugInfo()
        {
            var info = new StringBuilder();
            info.AppendFormat("MessageStorage<{0}> at '{1}'", typeof(T).Name, directoryPath);
            try
            {
                if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
                {
                    return info.Append(": no folder").ToString();
                }
                var plugins = Directory.GetDirectories(directoryPath).OrderBy(x => x, StringComparer.Ordinal).ToArray();
                if (plugins.Length == 0)
                {
                    return info.Append(": empty").ToString();
                }
                info.Append(':');
                foreach (var pluginFolder in plugins)
                {
                    info.Append(' ').Append(Uri.UnescapeDataString(Path.GetFileName(pluginFolder))).Append(" (");
                    var eventFile = new FileInfo(Path.Combine(pluginFolder, EventFileName));
                    info.Append(eventFile.Exists
                        ? "event " + eventFile.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                        : "no event");
                    var operationsFolder = Path.Combine(pluginFolder, OperationsFolderName);
                    if (Directory.Exists(operationsFolder))
                    {
                        var operations = Directory.GetFiles(operationsFolder, "*" + JsonExtension)
                            .Select(x => Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(x)))
                            .OrderBy(x => x, StringComparer.Ordinal)
                            .ToArray();
                        if (operations.Length > 0)
                        {
                            info.Append(", operations: ").Append(string.Join(", ", operations));
                        }
                    }
                    info.Append(')');
                }
            }
            catch (Exception ex)
            {
                info.Append(": ").Append(ex.Message);
            }
            return info.ToString();
        }

        private string EventFilePath(string plugin)
        {
            var folder = PluginFolder(plugin);
            return folder == null ? null : Path.Combine(folder, EventFileName);
        }

        private string OperationFilePath(string plugin, string operation)
        {
            var folder = PluginFolder(plugin);
            var name = FileNamePart(operation);
            return folder == null || name == null ? null : Path.Combine(folder, OperationsFolderName, name + JsonExtension);
        }

        private string PluginFolder(string plugin)
        {
            var name = FileNamePart(plugin);
            if (name == null || string.IsNullOrWhiteSpace(directoryPath))
            {
                return null;
            }
            return Path.Combine(directoryPath, name);
        }

        private static string FileNamePart(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var escaped = Uri.EscapeDataString(name);
            if (escaped == "." || escaped == "..")
            {
                escaped = escaped.Replace(".", "%2E");
            }
            return escaped;
        }

        // ok: no error (a missing file is no error). The main product may be writing the file: a read
        // that fails for that reason is tried again once.
        private static bool TryRead(string path, out string text, out bool ok)
        {
            text = null;
            if (path == null)
            {
                ok = false;
                return false;
            }
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        ok = true;
                        return false;
                    }
                    text = File.ReadAllText(path, Encoding.UTF8);
                    ok = true;
                    return true;
                }
                catch (IOException ex)
                {
                    if (attempt == 0)
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    Log.Warn(string.Format("MessageStorage: can't read '{0}': {1}", path, ex.Message));
                }
                catch (Exception ex)
                {
                    Log.Warn(string.Format("MessageStorage: can't read '{0}': {1}", path, ex.Message));
                }
                ok = false;
                return false;
            }
        }
    }
}
