using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Util;
using Util.Cyan;
using Util.IO;
using Util.Statistics;

using TrayAgent.Notifications;

namespace Notifications
{
    /// <summary>
    /// Loads the notification configuration the agent holds, builds one channel per notification
    /// and trigger, and lets the throttle scheduler show them: a notification is shown when its
    /// trigger and conditions hold, its period and caps allow it and its kind is not blocked.
    /// </summary>
    internal sealed class NotificationManager
    {
        #region Nested types

        /// <summary>
        /// Placeholder names the plugin triggers fill in notification texts.
        /// </summary>
        public static class Placeholders
        {
            public static readonly string JobSize = StringPool.ReadPooledString(27260);
            public static readonly string JobCount = StringPool.ReadPooledString(27239);
        }

        /// <summary>
        /// Runs posted work one item at a time, in order, on its own background thread, so that
        /// configuration loads and downloads never overlap.
        /// </summary>
        public sealed class SerialWorkQueue
        {
            private readonly BlockingCollection<KeyValuePair<Action, object>> _items = new BlockingCollection<KeyValuePair<Action, object>>();
            private readonly Thread _thread;

            public SerialWorkQueue(string name)
            {
                _thread = new Thread(Run) { IsBackground = true, Name = name };
                _thread.Start();
            }

            /// <summary>
            /// Queues the action; the state is only reported when the action fails.
            /// </summary>
            public void Post(Action action, object state)
            {
                Check.ArgumentNotNull(action, "action");
                try
                {
                    _items.Add(new KeyValuePair<Action, object>(action, state));
                }
                catch (InvalidOperationException)
                {
                    Log.Warn("NotificationManager work queue is stopped, work dropped");
                }
            }

            public void Stop()
            {
                _items.CompleteAdding();
            }

            private void Run()
            {
                foreach (var item in _items.GetConsumingEnumerable())
                {
                    try
                    {
                        item.Key();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(string.Format("NotificationManager work item failed ({0})", item.Value), ex);
                    }
                }
            }
        }

        /// <summary>
        /// One scheduled channel: a notification with one of its triggers.
        /// </summary>
        private sealed class Entry
        {
            public NotificationInfo Info;
            public IdleCondition Trigger;
            public ExtraInfo Channel;
            public string JobName;
            public DateTime NotBeforeUtc;
            public DateTime RetryAfterUtc;
            public volatile bool Cancelled;
        }

        #endregion

        /// <summary>
        /// Most chained files a downloaded configuration may name, as the loader allows.
        /// </summary>
        private const int MaxChainedFiles = 52;

        private const int DownloadTimeoutSeconds = 30;

        private static NotificationManager current;

        private readonly NotificationFactory _factory;
        private readonly NotificationBlocker _blocker;
        private readonly ThrottleScheduler _scheduler = ThrottleScheduler.Create();
        private readonly object _sync = new object();
        private readonly object _runLock = new object();

        private List<Entry> _entries = new List<Entry>();
        private List<IdleCondition> _triggers = new List<IdleCondition>();
        private int _generation;
        private int _showCount;
        private bool _isShutdown;

        public NotificationManager(NotificationFactory factory, NotificationBlocker blocker)
        {
            _factory = Check.ArgumentNotNull(factory, "factory");
            _blocker = Check.ArgumentNotNull(blocker, "blocker");
            WorkQueue = new SerialWorkQueue("NotificationManager");
            current = this;
        }

        /// <summary>
        /// The manager of the running application (the last one built).
        /// </summary>
        internal static NotificationManager Current
        {
            get { return current; }
        }

        public SerialWorkQueue WorkQueue { get; private set; }

        /// <summary>
        /// Version of the loaded configuration, reported with web notification URLs; null until
        /// one is loaded.
        /// </summary>
        public string LoadedLabel { get; private set; }

        /// <summary>
        /// Where the configuration the agent holds is kept: the file the last download stored.
        /// </summary>
        internal static string StoredConfigPath
        {
            get
            {
                string dirPath = Util.IO.Extensions.ExpandTildeInPath(CyanApplication.AppSharedDirPath);
                return Path.Combine(dirPath, AppConfig.ConfigFileName);
            }
        }

        #region Loading

        /// <summary>
        /// Loads the stored configuration again. With no stored configuration the current one
        /// stays. Load errors are thrown to the caller; the current configuration then stays too.
        /// </summary>
        public void RefreshNotifications()
        {
            string path = StoredConfigPath;
            if (!File.Exists(path))
            {
                Log.Info("NotificationManager: no notification configuration at {0}", path);
                return;
            }
            Load(path);
        }

        /// <summary>
        /// Fetches the configuration the main product names (and the files it chains), stores it
        /// as the configuration the agent holds and loads it.
        /// </summary>
        public void DownloadNotificationXml(NotifXML_EventArgs args)
        {
            Check.ArgumentNotNull(args, "args");
            string source = args.Url;
            if (string.IsNullOrWhiteSpace(source))
            {
                Log.Warn("NotificationManager: notification XML message names no file");
                return;
            }

            string path = StoredConfigPath;
            try
            {
                Log.Info("NotificationManager: fetching notification XML {0}", source);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Uri rootUri = ToUri(source);
                StoreFile(rootUri, path);
                StoreChainedFiles(rootUri, path);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("NotificationManager: cannot fetch notification XML {0}", source), ex);
                return;
            }

            try
            {
                Load(path);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("NotificationManager: cannot load notification XML {0}", path), ex);
            }
        }

        private static Uri ToUri(string source)
        {
            Uri uri;
            if (Uri.TryCreate(source, UriKind.Absolute, out uri))
                return uri;
            return new Uri(Path.GetFullPath(Util.IO.Extensions.ExpandTildeInPath(source)));
        }

        /// <summary>
        /// Copies a file: or http(s): resource into the target path; the target is replaced only
        /// once the whole text has arrived.
        /// </summary>
        private static void StoreFile(Uri source, string targetPath)
        {
            string text;
            if (source.IsFile)
            {
                text = File.ReadAllText(source.LocalPath);
            }
            else
            {
                int status = 0;
                text = Util.Net.Web.HttpGet(source.AbsoluteUri, DownloadTimeoutSeconds, ref status);
                if (status < 200 || status > 299)
                    throw new System.Net.WebException(string.Format("GET {0} answered {1}", source, status));
            }

            string tempPath = targetPath + ".part";
            File.WriteAllText(tempPath, text);
            if (File.Exists(targetPath))
                File.Delete(targetPath);
            File.Move(tempPath, targetPath);
        }

        /// <summary>
        /// A configuration may chain further files (its conditionsFile root attribute), which the
        /// loader looks for beside the root file; each is fetched relative to the root's address.
        /// A chain that cannot be read stops here and the loader reports what is missing.
        /// </summary>
        private static void StoreChainedFiles(Uri rootUri, string rootPath)
        {
            string dirPath = Path.GetDirectoryName(rootPath);
            string currentPath = rootPath;
            for (int i = 0; i < MaxChainedFiles; ++i)
            {
                string next;
                try
                {
                    next = new NotificationConfigLoader(currentPath).RootHash;
                }
                catch (Exception ex)
                {
                    Log.Warn(string.Format("NotificationManager: cannot read the chain of {0}", currentPath), ex);
                    return;
                }

                if (string.IsNullOrWhiteSpace(next))
                    return;

                string nextPath = Path.GetFullPath(Path.Combine(dirPath, next));
                if (!nextPath.StartsWith(Path.GetFullPath(dirPath) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    Log.Warn("NotificationManager: chained file {0} lies outside {1}, not fetched", next, dirPath);
                    return;
                }

                StoreFile(new Uri(rootUri, next), nextPath);
                currentPath = nextPath;
            }
        }

        /// <summary>
        /// Builds the channels of the configuration file and swaps them in for the current ones,
        /// which stop. If the file cannot be loaded the current channels stay.
        /// </summary>
        private void Load(string path)
        {
            var loader = new NotificationConfigLoader(_factory, path);
            LoadNotifications(loader.NotificationList, loader.AppEventTriggerList, loader.MinimumVersion.ToString());
            Log.Info("NotificationManager: loaded {0}", path);
        }

        /// <summary>
        /// Builds a channel for each notification with each of its triggers (found by name among
        /// the given ones) and swaps them in for the current channels, which stop, as do the
        /// current triggers.
        /// </summary>
        internal void LoadNotifications(IReadOnlyList<NotificationInfo> notifications, IReadOnlyList<IdleCondition> triggers, string label)
        {
            var triggersByName = new Dictionary<string, IdleCondition>(StringComparer.OrdinalIgnoreCase);
            foreach (IdleCondition trigger in triggers)
            {
                if (!triggersByName.ContainsKey(trigger.Name))
                    triggersByName.Add(trigger.Name, trigger);
            }

            int generation = Interlocked.Increment(ref _generation);
            DateTime loadedAtUtc = DateTime.UtcNow;
            var entries = new List<Entry>();
            foreach (NotificationInfo info in notifications)
            {
                var provokers = new List<IdleCondition>();
                foreach (string name in info.Triggers)
                {
                    IdleCondition trigger;
                    if (triggersByName.TryGetValue(name, out trigger))
                        provokers.Add(trigger);
                    else
                        Log.Error(string.Format("NotificationManager: notification '{0}' names unknown trigger '{1}'", info.Name, name));
                }

                // A notification shows when its trigger fires; without one it is not scheduled.
                if (provokers.Count == 0)
                {
                    Log.Warn(string.Format("NotificationManager: notification '{0}' has no trigger, not scheduled", info.Name));
                    continue;
                }

                // A queue holds the web notifications the main product sends; one queue per
                // notification, or each would show them all.
                if (info.Kind == NotificationKind.WebNotificationQueue && provokers.Count > 1)
                    provokers.RemoveRange(1, provokers.Count - 1);

                foreach (IdleCondition trigger in provokers)
                {
                    ExtraInfo channel;
                    try
                    {
                        channel = _factory.BuildNotification(info, trigger);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(string.Format("NotificationManager: notification '{0}' cannot be built", info.Name), ex);
                        continue;
                    }

                    entries.Add(new Entry
                    {
                        Info = info,
                        Trigger = trigger,
                        Channel = channel,
                        JobName = string.Format("{0}#{1}/{2}", info.Name, generation, trigger.Name),
                        NotBeforeUtc = loadedAtUtc.AddSeconds(Math.Max(0L, info.StartDelaySeconds)),
                        RetryAfterUtc = DateTime.MinValue
                    });
                }
            }

            List<Entry> oldEntries;
            List<IdleCondition> oldTriggers;
            lock (_sync)
            {
                if (_isShutdown)
                {
                    Log.Warn("NotificationManager: shut down, configuration not used");
                    oldEntries = entries;
                    oldTriggers = triggers.ToList();
                }
                else
                {
                    // A trigger given again stays in use.
                    oldEntries = _entries;
                    oldTriggers = _triggers.Except(triggers).ToList();
                    _entries = entries;
                    _triggers = triggers.ToList();
                    LoadedLabel = label;
                }
            }

            Stop(oldEntries, oldTriggers);

            if (_isShutdown)
                return;

            foreach (Entry entry in entries)
                Schedule(entry);
            ListenForWebNotifications(true);

            Log.Info("NotificationManager: {0} notifications, {1} channels, version {2}", notifications.Count, entries.Count, label);
            _scheduler.RunNow();
        }

        /// <summary>
        /// Stops channels and triggers that are no longer used: their jobs leave the scheduler and
        /// they let go of the events they listen to.
        /// </summary>
        private void Stop(List<Entry> entries, List<IdleCondition> triggers)
        {
            foreach (Entry entry in entries)
            {
                entry.Cancelled = true;
                if (entry.JobName != null)
                    _scheduler.Unschedule(entry.JobName, false);
                try
                {
                    entry.Channel.Detach();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }

            foreach (IdleCondition trigger in triggers)
            {
                try
                {
                    trigger.Detach();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        #endregion

        #region Scheduling

        private void Schedule(Entry entry)
        {
            NotificationInfo info = entry.Info;
            _scheduler.Schedule(
                info.LastTimeShowUtc(),
                TimeSpan.FromSeconds(IdleCondition.CheckIntervalSeconds),
                () => RunJob(entry),
                () => entry.Cancelled,
                () => CanRun(entry),
                () => LastRun(entry),
                () => TimeToWait(entry),
                entry.JobName,
                true,
                info.Priority);
        }

        /// <summary>
        /// The wait before the notification may show: its period and caps, its start delay and a
        /// pause after an attempt that showed nothing.
        /// </summary>
        private TimeSpan TimeToWait(Entry entry)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                TimeSpan wait = entry.Info.DontShowBefore();
                TimeSpan startDelay = entry.NotBeforeUtc - now;
                if (startDelay > wait)
                    wait = startDelay;
                TimeSpan retry = entry.RetryAfterUtc - now;
                if (retry > wait)
                    wait = retry;
                return wait;
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("NotificationManager: '{0}' period check failed", entry.JobName), ex);
                return TimeSpan.FromSeconds(IdleCondition.CheckIntervalSeconds);
            }
        }

        private DateTime LastRun(Entry entry)
        {
            try
            {
                return entry.Info.LastTimeShowUtc();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Due when no notice is on screen, the trigger and conditions hold and the kind last built
        /// is not blocked.
        /// </summary>
        private bool CanRun(Entry entry)
        {
            if (entry.Cancelled)
                return false;
            try
            {
                if (entry.Channel.Policy.IsDisplaying())
                    return false;
                NotificationKind? kind = entry.Channel.PresentedKind;
                if (kind.HasValue && _blocker.IsBlocked(kind.Value))
                    return false;
                return entry.Channel.IsReadyToShow();
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("NotificationManager: '{0}' trigger check failed", entry.JobName), ex);
                Postpone(entry);
                return false;
            }
        }

        /// <summary>
        /// The scheduler's pick: shows the notification through its channel and records the show.
        /// </summary>
        private bool RunJob(Entry entry)
        {
            // Scheduler ticks may overlap (a flush during a tick); one show is worked out at a
            // time.
            if (!Monitor.TryEnter(_runLock))
                return false;
            try
            {
                if (entry.Cancelled || !entry.Info.CanShow() || !entry.Channel.IsReadyToShow())
                    return false;

                if (!entry.Channel.TryShow(_blocker))
                {
                    Postpone(entry);
                    return false;
                }

                entry.Info.IncreaseShowCount();
                if (entry.Trigger != null)
                    entry.Trigger.Reset();
                Interlocked.Increment(ref _showCount);
                Log.Info("NotificationManager: showed '{0}'", entry.JobName);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("NotificationManager: '{0}' failed", entry.JobName), ex);
                Postpone(entry);
                return false;
            }
            finally
            {
                Monitor.Exit(_runLock);
            }
        }

        /// <summary>
        /// An attempt that showed nothing waits one check interval, so the other due
        /// notifications get their turn.
        /// </summary>
        private static void Postpone(Entry entry)
        {
            entry.RetryAfterUtc = DateTime.UtcNow.AddSeconds(IdleCondition.CheckIntervalSeconds);
        }

        /// <summary>
        /// A web notification from the main product is checked at once. The handler goes after
        /// the queues' own (subscribed when they were built), so the queue holds it by then.
        /// </summary>
        private void ListenForWebNotifications(bool listen)
        {
            MainApplication app = MainApplication.Current;
            if (app == null)
                return;
            app.WebNotification -= OnWebNotification;
            if (listen)
                app.WebNotification += OnWebNotification;
        }

        private void OnWebNotification(object sender, Remote_WebNotif_EventArgs e)
        {
            FlushScheduler();
        }

        /// <summary>
        /// Something a trigger waits for has happened: every notification is checked now.
        /// </summary>
        public void FlushScheduler()
        {
            lock (_sync)
            {
                foreach (Entry entry in _entries)
                    entry.RetryAfterUtc = DateTime.MinValue;
            }
            _scheduler.RunNow();
        }

        #endregion

        /// <summary>
        /// Stops every channel and trigger and the work queue; nothing is shown afterwards.
        /// </summary>
        public void Shutdown()
        {
            List<Entry> oldEntries;
            List<IdleCondition> oldTriggers;
            lock (_sync)
            {
                _isShutdown = true;
                oldEntries = _entries;
                oldTriggers = _triggers;
                _entries = new List<Entry>();
                _triggers = new List<IdleCondition>();
            }
            Stop(oldEntries, oldTriggers);
            ListenForWebNotifications(false);
            _scheduler.Reschedule();
            WorkQueue.Stop();
            Log.Info("NotificationManager: shut down");
        }

        /// <summary>
        /// One line about the running configuration, for the show diagnostics.
        /// </summary>
        public static string GetDiagnosticsSummary()
        {
            NotificationManager manager = current;
            if (manager == null)
                return "no manager";

            int channels;
            lock (manager._sync)
            {
                channels = manager._entries.Count;
            }
            return string.Format("version={0}; channels={1}; shown={2}", manager.LoadedLabel ?? "none", channels, manager._showCount);
        }
    }
}
