/*
 * Drives the running agent's notification pipeline end to end. The Pipeline helpers reach the
 * agent's private manager, factory, popup policy, event receiver and application monitor by
 * reflection, and they build notification infos and triggers. They load these, then watch the
 * host's output for panels being shown or hidden after a mark taken before acting. Tests flush the
 * scheduler where a change must be noticed promptly and clear the loaded configuration in finally
 * blocks. Switch is a condition the tests set directly, Web feeds the web notification queue, and
 * the scheduler, battery and quota tests call their classes directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Notifications;
using TrayAgent.Notifications;
using Xunit;

namespace TrayAgent.Tests
{
    // The notification pipeline of the running agent past the configuration loader (whose element
    // names are hidden strings): the loader's result is handed to the agent's own NotificationManager.
    internal static class Pipeline
    {
        /// <summary>
        /// Private instance members, for the fields the agent does not expose.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        public static MainApplication App
        {
            // Every accessor below goes through this, so using any of them starts the agent host.
            get { AgentHost.Start(); return MainApplication.Current; }
        }

        public static NotificationManager Manager
        {
            get { return App.notificationManager; }
        }

        public static NotificationFactory Factory
        {
            // Read from the running MainApplication's private field, so infos and triggers come
            // from the agent's own factory.
            get { return (NotificationFactory)typeof(MainApplication).GetField("notificationFactory", Private).GetValue(App); }
        }

        public static PopupPolicy Policy
        {
            get { return App.popupPolicy; }
        }

        public static NotificationPanelController Panel
        {
            // The panel that the popup policy keeps in its private _panel field.
            get { return (NotificationPanelController)typeof(PopupPolicy).GetField("_panel", Private).GetValue(Policy); }
        }

        public static AppEventReceiver Receiver
        {
            get { return (AppEventReceiver)typeof(MainApplication).GetField("appEventReceiver", Private).GetValue(App); }
        }

        public static MonitorBase Monitor
        {
            get { return (MonitorBase)typeof(MainApplication).GetField("applicationMonitor", Private).GetValue(App); }
        }

        // A notification as the loader makes it: a pop-up with two buttons, unique name.
        public static NotificationInfo Info(string title, params string[] triggers)
        {
            // The Guid makes each notification name unique across tests and runs.
            var info = Factory.CreateNotificationInfo("Popup", "test-" + Guid.NewGuid().ToString("N"));
            info.Kind = NotificationKind.NotificationResult;
            info.Title = title;
            info.Message = "Message of " + title;
            info.SubmitButtonText = "Open it";
            info.RejectButtonText = "Later";
            // An hour's period, so a notification shows once within a test unless the test
            // shortens it.
            info.PeriodSeconds = 3600;
            info.Triggers = triggers;
            return info;
        }

        public static void Load(IEnumerable<NotificationInfo> infos, params IdleCondition[] triggers)
        {
            // The version "test" is what the diagnostics summary reports for this configuration.
            Manager.LoadNotifications(infos.ToList(), triggers, "test");
        }

        // Back to the agent's own state: no configuration, no panel on screen.
        public static void Clear()
        {
            // An empty list, no triggers and a null version replace whatever a test loaded.
            Manager.LoadNotifications(new NotificationInfo[0], new IdleCondition[0], null);
            ClosePanel();
        }

        public static void ClosePanel()
        {
            // Runs on the main thread, where AppKit windows are handled.
            AgentHost.OnMain(() => Policy.ClosePanelIfVisible());
        }

        public static string WaitShown(int mark, string text, int seconds = 5)
        {
            // Finds a "window shown:" line after mark that contains the text; the tests read a
            // null result as not shown within the given seconds.
            return AgentHost.WaitForLine(mark, l => l.StartsWith("window shown:") && l.Contains(text), seconds);
        }

        public static string WaitHidden(int mark, int seconds = 5)
        {
            // Only the notification panel's hidden line counts, matched by its (NotifPanel) class
            // tag.
            return AgentHost.WaitForLine(mark, l => l.StartsWith("window hidden:") && l.Contains("(NotifPanel)"), seconds);
        }
    }

    // A condition the test turns on and off.
    internal sealed class Switch : Condition
    {
        /// <summary>
        /// Volatile because the test thread sets it while other threads may read it in IsActive.
        /// </summary>
        public volatile bool On;

        public Switch(bool on = false) : base("switch")
        {
            On = on;
        }

        public override bool IsActive()
        {
            return On;
        }
    }

    public class NotificationTests
    {
        // Job 18: a loaded notification shows when its trigger's conditions hold, not before; it shows
        // again after its period, and no more once its show count passed CapAfterShowCount (the
        // capped period applies instead).
        [Fact]
        public void NotificationShowsWhenItsTriggerHoldsWithinItsPeriodAndCap()
        {
            var condition = new Switch(false);
            var trigger = new DefaultIdleCondition("when", new Condition[] { condition });
            var info = Pipeline.Info("Period and cap", "when");
            // With a 1 s period, a cap after 1 show and a capped period of 3600 s: the first show
            // comes once the switch is on, and a second follows after the 1 s period. The show
            // count of 2 is then past the cap, so the 3600 s period applies and no third show
            // comes.
            info.PeriodSeconds = 1;
            info.CapAfterShowCount = 1;
            info.PeriodSecondsCap = 3600;
            try
            {
                int mark = AgentHost.Mark;
                Pipeline.Load(new[] { info }, trigger);
                // One second with the condition off must show nothing.
                Assert.Null(Pipeline.WaitShown(mark, "Period and cap", 1));

                condition.On = true;
                // Flushes the scheduler after the change, so the check does not wait for its
                // normal timing.
                Pipeline.Manager.FlushScheduler();
                Assert.NotNull(Pipeline.WaitShown(mark, "Period and cap"));
                Pipeline.ClosePanel();

                mark = AgentHost.Mark;
                // No flush here, so the second show must come from the 1 s period passing on its
                // own.
                Assert.NotNull(Pipeline.WaitShown(mark, "Period and cap"));
                Pipeline.ClosePanel();
                Assert.Equal(2, info.RegShowCount);

                mark = AgentHost.Mark;
                // Waits past the 1 s period, so only the cap can keep a third show away.
                Thread.Sleep(1200);
                Pipeline.Manager.FlushScheduler();
                Assert.Null(Pipeline.WaitShown(mark, "Period and cap", 1));
            }
            finally
            {
                Pipeline.Clear();
            }
        }

        // The readiness rule behind job 18, past the trigger: every condition of the notification
        // holds and none of its expiry conditions does.
        [Fact]
        public void ReadinessNeedsEveryConditionAndNoExpiryCondition()
        {
            AgentHost.Start();
            var condition = new Switch(true);
            var expired = new Switch(false);
            var info = Pipeline.Info("Readiness");
            // Each list mixes a fixed switch with one the test flips, so the result must depend on
            // all conditions, not only the first.
            info.Conditions = new Condition[] { new Switch(true), condition };
            info.ExpiredConditions = new Condition[] { new Switch(false), expired };
            // Built without a trigger, so only IsReadyToShow's own conditions are exercised.
            var channel = Pipeline.Factory.BuildNotification(info, null);

            Assert.True(channel.IsReadyToShow());
            condition.On = false;
            Assert.False(channel.IsReadyToShow());
            condition.On = true;
            expired.On = true;
            Assert.False(channel.IsReadyToShow());
        }

        // Job 17: an AppEvent from the main product fires the plugin-operation trigger it matches
        // (not another plugin's) and the user-action trigger.
        [Fact]
        public void AppEventFiresPluginAndUserActionTriggers()
        {
            // Matches only plugin Cleaner finishing Clean at least once.
            var plugin = new TrayAgent.Notifications.Triggers.PluginOperationFinished("plugin", new Condition[0], Pipeline.Receiver)
            {
                Plugin = "Cleaner",
                Operation = "Clean",
                MinCount = 1
            };
            var user = new UserActionTrigger("user", new Condition[0], Pipeline.Receiver)
            {
                Action = BellaRio.AppEvents.ActionType.Click,
                WindowId = "Main"
            };
            var afterPlugin = Pipeline.Info("Cleaning done", "plugin");
            var afterClick = Pipeline.Info("You clicked", "user");
            try
            {
                Pipeline.Load(new[] { afterPlugin, afterClick }, plugin, user);

                int mark = AgentHost.Mark;
                // The same operation from plugin Other, with count 12, must show no panel at all.
                AgentHost.Run("gs AppEvent " + PluginEvent("Other", 12));
                Pipeline.Manager.FlushScheduler();
                // Searching for (NotifPanel) waits for any notification panel, whatever its title.
                Assert.Null(Pipeline.WaitShown(mark, "(NotifPanel)", 1));

                var lines = AgentHost.Run("gs AppEvent " + PluginEvent("Cleaner", 12));
                Assert.Contains(lines, l => l.StartsWith("gs: delivered AppEvent"));
                Pipeline.Manager.FlushScheduler();
                Assert.NotNull(Pipeline.WaitShown(mark, "Cleaning done"));
                Pipeline.ClosePanel();

                mark = AgentHost.Mark;
                // A user click on window Main, with an empty result, must fire only the
                // user-action trigger.
                AgentHost.Run("gs AppEvent {\"app\":{\"Name\":\"MainProduct\",\"Id\":1},\"actor\":{\"$type\":\"UserActorInfo\",\"actor\":\"User\"},"
                    + "\"action\":{\"$type\":\"UserActionInfo\",\"type\":\"Click\",\"window\":\"Main\"},\"result\":{\"$type\":\"PluginResultInfo\",\"size\":0,\"count\":0}}");
                Pipeline.Manager.FlushScheduler();
                Assert.NotNull(Pipeline.WaitShown(mark, "You clicked"));
                // The plugin notification must not show again because of the click event.
                Assert.DoesNotContain(AgentHost.Since(mark), l => l.Contains("Cleaning done"));
            }
            finally
            {
                Pipeline.Clear();
            }
        }

        static string PluginEvent(string plugin, int count)
        {
            // JSON of an AppEvent in which a plugin finished the Clean operation with the given
            // count; the $type fields name the concrete actor, action and result types.
            return "{\"app\":{\"Name\":\"MainProduct\",\"Id\":1},\"actor\":{\"$type\":\"PluginActorInfo\",\"actor\":\"Plugin\",\"name\":\"" + plugin + "\"},"
                + "\"action\":{\"$type\":\"PluginActionInfo\",\"type\":\"Clean\",\"operation\":\"Clean\",\"prevState\":\"running\",\"state\":\"finished\"},"
                + "\"result\":{\"$type\":\"PluginResultInfo\",\"size\":1048576,\"count\":" + count + "}}";
        }

        // Job 22: a new application bundle in ~/Applications fires the one-new-app trigger (its name
        // fills {AppName}); two at once fire the several-apps trigger ({AppCount}).
        [Fact]
        public void NewApplicationsInApplicationsFolderFireTheirTriggers()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string root = Path.Combine(home, "Applications");
            // Bundles are built in a hidden folder under the home directory and then moved into
            // the watched folder complete with their Info.plist.
            string stage = Path.Combine(home, ".trayagent-test-" + Guid.NewGuid().ToString("N"));
            // An eight-character tag keeps bundle names unique per run.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Records whether the test had to create ~/Applications, so cleanup removes that
            // folder only in that case.
            bool rootCreated = !Directory.Exists(root);
            var moved = new List<string>();
            var one = new ActiveAppCondition(Pipeline.Monitor, "one", new Condition[0]);
            var many = new AppCountCondition(Pipeline.Monitor, "many", new Condition[0]);
            // {Unknown} is not a known placeholder and is expected to stay as written in the shown
            // title.
            var oneInfo = Pipeline.Info("New {AppName} {Unknown}", "one");
            var manyInfo = Pipeline.Info("{AppCount} new apps", "many");
            try
            {
                Pipeline.Load(new[] { oneInfo, manyInfo }, one, many);

                int mark = AgentHost.Mark;
                string first = Bundle(stage, "Alpha" + tag);
                if (rootCreated)
                {
                    // The watched folder appears with the bundle in it.
                    Directory.Move(Path.GetDirectoryName(first), root);
                }
                else
                    Directory.Move(first, Path.Combine(root, Path.GetFileName(first)));
                // Recorded for cleanup whichever way the bundle was moved.
                moved.Add(Path.Combine(root, Path.GetFileName(first)));
                Assert.NotNull(Pipeline.WaitShown(mark, "New Alpha" + tag + " {Unknown}", 10));
                Pipeline.ClosePanel();

                mark = AgentHost.Mark;
                // Both bundles are moved back to back, and the expected result is the "2 new apps"
                // title with no one-app titles.
                foreach (string name in new[] { "Beta" + tag, "Gamma" + tag })
                {
                    string bundle = Bundle(stage, name);
                    Directory.Move(bundle, Path.Combine(root, Path.GetFileName(bundle)));
                    moved.Add(Path.Combine(root, Path.GetFileName(bundle)));
                }
                Assert.NotNull(Pipeline.WaitShown(mark, "2 new apps", 10));
                Assert.DoesNotContain(AgentHost.Since(mark), l => l.Contains("New Beta") || l.Contains("New Gamma"));
            }
            finally
            {
                Pipeline.Clear();
                foreach (string path in moved)
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                if (Directory.Exists(stage))
                    Directory.Delete(stage, true);
                // Removes ~/Applications only if this test created it and it is empty.
                if (rootCreated && Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any())
                    Directory.Delete(root);
            }
        }

        // An application bundle (Contents/Info.plist) in the stage's Applications folder.
        static string Bundle(string stage, string name)
        {
            // Returns stage/Applications/name.app, so moving the parent of that path moves the
            // whole Applications folder.
            string bundle = Path.Combine(stage, "Applications", name + ".app");
            Directory.CreateDirectory(Path.Combine(bundle, "Contents"));
            // A minimal Info.plist with bundle name, identifier and short version; the name is
            // what {AppName} is expected to show.
            File.WriteAllText(Path.Combine(bundle, "Contents", "Info.plist"),
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>"
                + "<key>CFBundleName</key><string>" + name + "</string>"
                + "<key>CFBundleIdentifier</key><string>com.example.test." + name.ToLowerInvariant() + "</string>"
                + "<key>CFBundleShortVersionString</key><string>1.0</string></dict></plist>");
            return bundle;
        }

        // Job 12: web notifications from the main product are queued and shown one after the other as
        // web pop-ups; an id that is not newer than the last one is dropped.
        [Fact]
        public void RemoteWebNotificationsAreQueuedAndShownOnlyForNewerIds()
        {
            AgentHost.Start();
            // The pages are served on the host's server port, which Web.Send puts into the content
            // URLs.
            using (var server = new LocalServer(AgentHost.ServerPort))
            {
                server.Add("/first.html", "<html><body><p>First offer</p></body></html>");
                server.Add("/second.html", "<html><body><p>Second offer</p></body></html>");
                try
                {
                    // Loads a queue notification so that web notifications have something to show
                    // them.
                    Web.LoadQueue();
                    // An id above the agent's last one, so the first send is not dropped as old.
                    long id = Web.NextId();
                    int mark = AgentHost.Mark;
                    Web.Send(id, "/first.html");
                    Web.Send(id + 1, "/second.html");
                    Assert.NotNull(Pipeline.WaitShown(mark, "First offer"));
                    // The second page must wait in the queue while the first is on screen.
                    Assert.Null(Pipeline.WaitShown(mark, "Second offer", 1));

                    Pipeline.ClosePanel();
                    // Closing the first panel lets the queued second one show.
                    Assert.NotNull(Pipeline.WaitShown(mark, "Second offer"));
                    Pipeline.ClosePanel();

                    mark = AgentHost.Mark;
                    // Neither id is newer than the last one, id+1, so both must be dropped.
                    Web.Send(id + 1, "/first.html");
                    Web.Send(id, "/first.html");
                    Pipeline.Manager.FlushScheduler();
                    Assert.Null(Pipeline.WaitShown(mark, "(NotifPanel)", 1));
                    // /first.html was fetched only for the first send; the dropped sends fetched
                    // nothing.
                    Assert.Single(server.Requests, r => r.StartsWith("/first.html"));
                }
                finally
                {
                    Pipeline.Clear();
                }
            }
        }

        // Job 16: the NotifXML message fetches the file the main product names and stores it as the
        // agent's configuration. Loading it then stops on the hidden root element name; the running
        // configuration stays.
        [Fact]
        public void NotifXmlMessageFetchesAndStoresTheConfiguration()
        {
            string stored = NotificationManager.StoredConfigPath;
            // The stored file must match this text byte for byte.
            const string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Notifications version=\"7\"><Notification id=\"n1\"/></Notifications>";
            var trigger = new DefaultIdleCondition("never", new Condition[] { new Switch(false) });
            AgentHost.Start();
            using (var server = new LocalServer(AgentHost.ServerPort))
            {
                server.Add("/config/notifs.xml", xml);
                try
                {
                    // A known configuration is loaded first, so it can be seen to remain after the
                    // fetched file fails to load.
                    Pipeline.Load(new[] { Pipeline.Info("Kept", "never") }, trigger);
                    AgentHost.Run("remote NotifXML_EventArgs {\"Url\":\"http://127.0.0.1:" + AgentHost.ServerPort + "/config/notifs.xml\"}");
                    var done = new ManualResetEventSlim();
                    // Posts a marker to the manager's work queue and waits up to 10 s for it to
                    // run before the fetch's effects are checked.
                    Pipeline.Manager.WorkQueue.Post(done.Set, null);
                    Assert.True(done.Wait(10000));

                    Assert.Contains("/config/notifs.xml", server.Requests);
                    Assert.Equal(xml, File.ReadAllText(stored));
                    // version=test with one channel is the configuration from Load, still running.
                    Assert.StartsWith("version=test; channels=1;", NotificationManager.GetDiagnosticsSummary());
                }
                finally
                {
                    Pipeline.Clear();
                    // Removes the file the message stored.
                    File.Delete(stored);
                }
            }
        }

        // The scheduler's pick in one tick: among the due jobs the lowest priority number, among those
        // the one that ran least recently; a job whose wait has not passed is not due.
        [Fact]
        public void SchedulerRunsTheDueJobOfTopPriorityThatRanLeastRecently()
        {
            var scheduler = ThrottleScheduler.Create();
            var ran = new List<string>();
            var tick = new ManualResetEventSlim();
            // Sets tick when the scheduler reports a completed run.
            scheduler.CompletedCallback = () => { tick.Set(); return true; };
            bool cancelled = false;
            // Schedules a job that records its name; lastRun and wait are returned by its
            // callbacks, and the shared cancelled flag is its cancel check.
            void Add(string name, int priority, DateTime lastRun, TimeSpan wait)
            {
                scheduler.Schedule(lastRun, TimeSpan.FromSeconds(5), () => { lock (ran) ran.Add(name); return true; },
                    () => cancelled, () => true, () => lastRun, () => wait, name, true, priority);
            }

            // The priority 0 job waits an hour, so it is not due. Among the due jobs priority 1
            // beats 2, and of the two priority 1 jobs the one run a day ago beats the one run now.
            Add("priority 1, ran now", 1, DateTime.UtcNow, TimeSpan.Zero);
            Add("priority 1, ran long ago", 1, DateTime.UtcNow.AddDays(-1), TimeSpan.Zero);
            Add("priority 0, waiting", 0, DateTime.UtcNow.AddDays(-2), TimeSpan.FromHours(1));
            Add("priority 2", 2, DateTime.MinValue, TimeSpan.Zero);
            scheduler.RunNow();
            Assert.True(tick.Wait(5000));
            // Every job now reports cancelled before the reschedule, so ran is expected to hold
            // only the first pick.
            cancelled = true;
            scheduler.Reschedule();

            Assert.Equal(new[] { "priority 1, ran long ago" }, ran);
        }

        // The battery rule (job 23) with `pmset -g batt` output: the percentage and the time left are
        // read from it, and the trigger fires at or below its thresholds only.
        [Fact]
        public void BatteryTriggerFiresOnPmsetOutputBelowItsThresholds()
        {
            // Thresholds of 10 percent and 90 minutes.
            var check = new BatteryThresholdCheck("battery", new Condition[0]) { Threshold = 10, ThresholdMinutes = 90 };
            try
            {
                // 9% with 1:11 left, which is 71 minutes: both values are at or below 10% and 90
                // minutes, so the check is active.
                BatteryStatusReader.SetOverrideOutput("Now drawing from 'Battery Power'\n -InternalBattery-0 (id=3211363)\t9%; discharging; 1:11 remaining present: true\n");
                Assert.True(check.IsActive());
                Assert.Equal(9, check.lastPercent);
                Assert.Equal("discharging", check.lastPowerSource);
                Assert.Equal(TimeSpan.FromMinutes(71), check.lastRemaining);

                // The same output with a 60-minute limit: 71 is above it, and the check is
                // expected inactive although 9% is under 10%.
                check.ThresholdMinutes = 60;
                BatteryStatusReader.SetOverrideOutput("Now drawing from 'Battery Power'\n -InternalBattery-0 (id=3211363)\t9%; discharging; 1:11 remaining present: true\n");
                Assert.False(check.IsActive());

                // 8% with no estimate leaves lastRemaining null, and the percentage alone makes
                // the check active.
                BatteryStatusReader.SetOverrideOutput("Currently drawing from 'Battery Power'\n -InternalBattery-0 8%; discharging; (no estimate)\n");
                Assert.True(check.IsActive());
                Assert.Null(check.lastRemaining);

                // 100% charged on AC power is above the threshold, so the check is inactive.
                BatteryStatusReader.SetOverrideOutput("Currently drawing from 'AC Power'\n -InternalBattery-0 100%; charged; 0:00 remaining\n");
                Assert.False(check.IsActive());
            }
            finally
            {
                // Null removes the override for later tests.
                BatteryStatusReader.SetOverrideOutput(null);
            }
        }

        // The per-item cap of the system triggers (job 23): an item fires at most MaxCountPerName
        // times; the firing is recorded when the manager resets the trigger after a show.
        [Fact]
        public void SystemTriggerFiresAnItemAtMostMaxCountPerNameTimes()
        {
            AgentHost.Start();
            // A fresh name on each run, so the per-name count starts unused.
            var memory = new QuotaCheck("memory-" + Guid.NewGuid().ToString("N"), new Condition[0])
            {
                MaxAvailableSpacePercent = 100,
                MaxCountPerName = 1
            };

            Assert.True(memory.IsActive());
            // Reset here stands for the manager's reset after a show and records the one allowed
            // firing.
            memory.Reset();
            Assert.False(memory.IsActive());
        }
    }

    // The web notification queue of the running agent (job 12) and the messages that feed it.
    internal static class Web
    {
        public static void LoadQueue()
        {
            // A web-queue notification with a Guid name, tied to the trigger named web, checked
            // every second.
            var info = Pipeline.Factory.CreateNotificationInfo("Web", "webq-" + Guid.NewGuid().ToString("N"));
            info.Kind = NotificationKind.WebNotificationQueue;
            info.Triggers = new[] { "web" };
            info.PeriodSeconds = 1;
            // The trigger is made by the factory from its type name.
            Pipeline.Load(new[] { info }, Pipeline.Factory.CreateTrigger("WebNotificationTrigger", "web", new Condition[0]));
        }

        // An id newer than any the agent has seen.
        public static long NextId()
        {
            var field = typeof(MainApplication).GetField("lastWebNotificationId", BindingFlags.NonPublic | BindingFlags.Instance);
            // The last id plus one, with negatives counted as 0: -1 gives 1, and 41 gives 42.
            return Math.Max(0L, (long)field.GetValue(Pipeline.App)) + 1;
        }

        public static string[] Send(long id, string path, int port = 0)
        {
            // A port of 0 means the host's server port.
            string url = "http://127.0.0.1:" + (port == 0 ? AgentHost.ServerPort : port) + path;
            return AgentHost.Run("remote Remote_WebNotif_EventArgs {\"Id\":" + id + ",\"ContentUrl\":\"" + url + "\"}");
        }
    }
}
