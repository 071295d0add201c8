// Replacement for the maker's library (Util.Statistics): the application's statistics state - user
// activity seen in the agent's windows, the system facts the statistics carry, the internet-connection
// state (tracked from the real requests the program makes, see AppStatisticsManager) and the settings the
// statistics server hands out (RemoteSettings, fed through the update server's reply).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MonoMac.WebKit;
using Util.Cyan;
using Util.IO;

namespace Util.Statistics
{
    public static class AppStatistics
    {
        // How often user activity was noted (clicks, mouse moves, the chat window becoming active).
        public static int _cnt_TrackUserActivity;

        // When the last user activity was noted (UTC).
        public static DateTime _time_LastClickUtc = DateTime.MinValue;

        // When the last event in a web view was noted (UTC), MinValue for none.
        internal static DateTime lastWebEventUtc = DateTime.MinValue;

        // Whether the agent's window is active (user activity is being tracked).
        public static bool IsTrackingUserActivity { get; private set; }

        // The system facts of the statistics, under EventParameter / EventKey names.
        public static IDictionary<string, object> _dict_SystemInfo = CreateSystemInfo();

        public static void TrackUserActivity(bool active)
        {
            IsTrackingUserActivity = active;
            if (active)
                NoteActivity();
        }

        public static void MouseMoved(DomEvent domEvent)
        {
            NoteActivity();
        }

        internal static void NoteWebEvent()
        {
            lastWebEventUtc = DateTime.UtcNow;
            NoteActivity();
        }

        static void NoteActivity()
        {
            _time_LastClickUtc = DateTime.UtcNow;
            Interlocked.Increment(ref _cnt_TrackUserActivity);
        }

        static IDictionary<string, object> CreateSystemInfo()
        {
            var info = new Dictionary<string, object>();
            try
            {
                info[EventParameter.EntityId_User.ToString()] = Environment.UserName;
                info[EventParameter.EntityId_Domain.ToString()] = Environment.UserDomainName;
                info[EventParameter.EntityId_MachineName.ToString()] = Environment.MachineName;
                info[EventKey.Session_Login.ToString()] = Environment.UserName;
                info[EventKey.Application_Launch.ToString()] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                var entry = System.Reflection.Assembly.GetEntryAssembly();
                if (entry != null)
                    info[EventParameter.EntityId_AppVersion.ToString()] = entry.GetName().Version.ToString();
                info[EventParameter.Value_Platform.ToString()] = Environment.OSVersion.ToString();
                const string machineIdFile = "/etc/machine-id";
                if (File.Exists(machineIdFile))
                    info[EventKey.MachineAuthentication_MachineIdChange.ToString()] = File.ReadAllText(machineIdFile).Trim();
            }
            catch (Exception e)
            {
                Log.Warn("statistics: system facts incomplete", e);
            }
            return info;
        }

        internal static void SetInstanceId(string id)
        {
            _dict_SystemInfo[EventParameter.EntityId_AppInstanceId.ToString()] = id;
        }
    }

    public static class StatsSysInfo
    {
        // Adds the hardware facts (the macOS system profiler's; here the runtime's view of the machine).
        public static void AddProfilerInfo(IDictionary<string, object> info)
        {
            if (info == null)
                return;
            info[EventParameter.EntityId_MachineName.ToString()] = Environment.MachineName;
            info["ProcessorCount"] = Environment.ProcessorCount;
            info["Is64BitOperatingSystem"] = Environment.Is64BitOperatingSystem;
            info["OSVersion"] = Environment.OSVersion.VersionString;
        }
    }

    public sealed class AppStatisticsManager
    {
        static readonly object gate = new object();
        static bool? hasInternetConnection;

        // When the main product last reported a buy-now click.
        public static DateTime _lastBuyNow_Time = DateTime.MinValue;

        // Notes the outcome of a real request (true: the server answered).
        public static void Set_HasInternetConnection_ThreadSafe(bool connected, string note)
        {
            lock (gate)
            {
                if (hasInternetConnection != connected)
                    Log.Info("statistics: internet connection " + (connected ? "up" : "down") + " (" + note + ")");
                hasInternetConnection = connected;
            }
        }

        // The state the last request left; before any request, one request to the server base URL decides.
        public static bool Check_HasInternetConnection()
        {
            lock (gate)
            {
                if (hasInternetConnection.HasValue)
                    return hasInternetConnection.Value;
            }
            bool connected = Probe(HostSettings.ServerBaseUrl);
            Set_HasInternetConnection_ThreadSafe(connected, "probe " + HostSettings.ServerBaseUrl);
            return connected;
        }

        static bool Probe(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 3000;
                using (request.GetResponse())
                    return true;
            }
            catch (WebException e)
            {
                // An HTTP error status still means the server was reached.
                return e.Response != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Reads the statistics settings of a server reply on the thread pool (RemoteSettings).
        public void Queue_ParseRemoteSendingSettings(Dictionary<string, object> settings, string response)
        {
            if (settings == null)
                return;
            var copy = new Dictionary<string, object>(settings);
            Task.Run(() => RemoteSettings.Apply(copy));
        }
    }

    public static class RemoteSettings
    {
        // Whether the notification files are reported (>0: yes); server setting "sendNLog".
        public static int _sendNLog;

        // How long after install the agent checks often; server setting "highFrequencySeconds".
        public static long HighFrequencyAfterInstallSeconds = 3600;

        // Seconds since the last event in one of the agent's web views, -1 when there was none.
        public static long Seconds_Since_Last_WebEvent
        {
            get
            {
                DateTime last = AppStatistics.lastWebEventUtc;
                if (last == DateTime.MinValue)
                    return -1;
                return (long)(DateTime.UtcNow - last).TotalSeconds;
            }
        }

        // True while the product was installed less than HighFrequencyAfterInstallSeconds ago.
        public static bool IsHighFrequencyAfterInstall(ref long secondsSinceInstall)
        {
            DateTime? created = CyanProductInfo.Current.CreationTime;
            if (!created.HasValue)
                return false;
            secondsSinceInstall = (long)(DateTime.UtcNow - created.Value.ToUniversalTime()).TotalSeconds;
            return secondsSinceInstall < HighFrequencyAfterInstallSeconds;
        }

        internal static void Apply(Dictionary<string, object> settings)
        {
            foreach (var pair in settings)
            {
                try
                {
                    if (string.Equals(pair.Key, "sendNLog", StringComparison.OrdinalIgnoreCase))
                        _sendNLog = Convert.ToInt32(pair.Value, CultureInfo.InvariantCulture);
                    else if (string.Equals(pair.Key, "highFrequencySeconds", StringComparison.OrdinalIgnoreCase))
                        HighFrequencyAfterInstallSeconds = Convert.ToInt64(pair.Value, CultureInfo.InvariantCulture);
                    else
                        continue;
                    Log.Info("statistics: remote setting {0} = {1}", pair.Key, pair.Value);
                }
                catch (Exception e)
                {
                    Log.Warn("statistics: remote setting " + pair.Key + " ignored: " + e.Message);
                }
            }
        }
    }
}
