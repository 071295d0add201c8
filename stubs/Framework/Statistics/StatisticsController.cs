// Replacement for the maker's library (Util.Statistics): the statistics of the application. The maker's
// statistics server cannot be had, so every event is appended to a local file, statistics.log in the data
// directory, one JSON object a line: {"time":"<UTC ISO>","event":"<EventKey or kind>","name":"...",
// "params":{"<EventParameter>":"<value>",...}} (AppendDict, AppendException, AddObject, SendPlainStats
// and AddInstalledApplicationFastStatistics write their own members, see each).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MonoMac.WebKit;
using Util.IO;
using Util.Remoting;

namespace Util.Statistics
{
    public class StatisticsController
    {
        static readonly object fileGate = new object();

        readonly AppStatisticsManager manager = new AppStatisticsManager();

        public StatisticsController()
        {
            StatisticsStartTime = DateTime.Now;
        }

        // The statistics file.
        public static string FilePath
        {
            get { return Path.Combine(HostSettings.DataDirectory, "statistics.log"); }
        }

        public DateTime StatisticsStartTime { get; private set; }

        public AppStatisticsManager AppStatsManager
        {
            get { return manager; }
        }

        // parameters: EventParameter, string pairs (a trailing lone value is kept under "extra").
        public void Append(EventKey key, string name, params object[] parameters)
        {
            var values = new Dictionary<string, object>();
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    string parameter = Convert.ToString(parameters[i]);
                    object value = i + 1 < parameters.Length ? parameters[i + 1] : null;
                    if (i + 1 >= parameters.Length)
                    {
                        values["extra"] = parameter;
                        break;
                    }
                    values[parameter] = value == null ? null : Convert.ToString(value);
                }
            }
            WriteEvent(key.ToString(), name, values);
        }

        public void Append(EventKey key, string name, KeyValuePair<EventParameter, string>[] parameters)
        {
            var values = new Dictionary<string, object>();
            foreach (var pair in parameters ?? new KeyValuePair<EventParameter, string>[0])
                values[pair.Key.ToString()] = pair.Value;
            WriteEvent(key.ToString(), name, values);
        }

        // A free-form record: {"time":..,"event":"dict","tag":<tag>,"values":{...}}. sendNow and
        // highPriority do not matter for a local file. Returns whether the line was written.
        public bool AppendDict(IDictionary<string, object> values, object tag, bool sendNow, bool highPriority)
        {
            if (values == null)
                return false;
            var record = NewRecord("dict");
            if (tag != null)
                record["tag"] = Convert.ToString(tag);
            record["values"] = new Dictionary<string, object>(values);
            return WriteLine(record);
        }

        public void AppendException(Exception exception, string comment)
        {
            var record = NewRecord("exception");
            record["name"] = comment;
            record["type"] = exception == null ? null : exception.GetType().FullName;
            record["message"] = exception == null ? null : exception.Message;
            WriteLine(record);
        }

        // An object list under a key and a name (e.g. the notification files and their hash).
        public void AddObject(EventKey key, string name, List<object> objects, object tag, object extra)
        {
            var record = NewRecord(key.ToString());
            record["name"] = name;
            record["objects"] = objects == null ? new object[0] : objects.Select(o => o == null ? null : (object)Convert.ToString(o)).ToArray();
            WriteLine(record);
        }

        // A plain statistics text as the maker's client sends it.
        public void SendPlainStats(string text, string extra)
        {
            var record = NewRecord("plain");
            record["text"] = text;
            if (!string.IsNullOrEmpty(extra))
                record["extra"] = extra;
            WriteLine(record);
        }

        public void AddInstalledApplicationFastStatistics(string[] applications)
        {
            var record = NewRecord("installed_applications");
            record["applications"] = applications ?? new string[0];
            WriteLine(record);
        }

        // The text with JSON string escapes (without the surrounding quotes).
        public string EscapeForJson(string text)
        {
            return StatisticsExtensions.EscapeForJson(text);
        }

        // A click in a web view the user interacts with: recorded as user activity and as an event.
        public void OnWebViewClickEvent(DomEvent domEvent, bool isNavigation, object tag)
        {
            AppStatistics.NoteWebEvent();
            var values = new Dictionary<string, object>();
            if (domEvent != null)
            {
                values["type"] = domEvent.Type;
                if (domEvent.Target != null)
                    values["target"] = domEvent.Target.ToString();
            }
            values["navigation"] = isNavigation ? "true" : "false";
            if (tag != null)
                values["tag"] = Convert.ToString(tag);
            WriteEvent("webview_click", null, values);
        }

        void WriteEvent(string key, string name, Dictionary<string, object> values)
        {
            var record = NewRecord(key);
            record["name"] = name;
            record["params"] = values;
            WriteLine(record);
        }

        static Dictionary<string, object> NewRecord(string kind)
        {
            return new Dictionary<string, object>
            {
                { "time", DateTime.UtcNow.ToString("o") },
                { "event", kind },
            };
        }

        static bool WriteLine(Dictionary<string, object> record)
        {
            try
            {
                string line = PayloadJson.Serialize(record);
                lock (fileGate)
                    File.AppendAllText(FilePath, line + "\n", new UTF8Encoding(false));
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("statistics: line not written", e);
                return false;
            }
        }
    }
}
