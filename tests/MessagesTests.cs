/*
 * Drives the running agent with console verbs through AgentHost.Run. The outcome is checked in the
 * lines each call returns, in events of MainApplication and its AppDelegate, in the tray menu, in
 * registry values and in the statistics file. Private agent state such as the status menu, option
 * fields and last-id watermarks is reached by reflection, and watermark reads and writes run on
 * the main thread. Where a result may arrive after Run returns, WaitFor polls with AgentHost.Idle
 * between probes. Watermark saves a field together with its registry values and writes them back
 * on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BellaRio.AppEvents;
using MonoMac.AppKit;
using Notifications;
using TrayAgent.Notifications;
using TrayAgent.Notifications.Triggers;
using Util.Diagnostics;
using Util.Native;
using Util.Statistics;
using Xunit;

namespace TrayAgent.Tests
{
    // Options (job 2) and the messages of the main product (jobs 9-17), delivered through the console
    // verbs `remote`, `remoting` and `gs` as the main product sends them. Each test puts back the state
    // it changed (watermarks, options, chat off, stored files).
    public class MessagesTests
    {
        /// <summary>
        /// Private instance members, for the reflection reads of the status menu and the
        /// MainApplication watermarks.
        /// </summary>
        const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Prefix of the output lines that echo what the agent sends to the main product;
        /// ProductLines strips it.
        /// </summary>
        const string ToProduct = "main product <- ";

        static MainApplication App
        {
            // Calls Start before each read, so a test can use App without starting the host
            // itself.
            get { AgentHost.Start(); return MainApplication.Current; }
        }

        // Jobs 2 and 15: the QA statistics flag makes the agent read its options again, so every option
        // on the command line reaches its field, and the tray menu is built again.
        [Fact]
        public void QaStatisticsFlagReadsEveryOptionIntoItsFieldAndRebuildsTheTrayMenu()
        {
            // Each key is an option as passed after a slash, either Name:value or a bare Name for
            // a switch. Each value is what the field tagged with that Name must hold afterwards;
            // for example, /StressTestIterationCount:7 must leave 7 in its field.
            var options = new Dictionary<string, object>
            {
                { "LogLevelNotifications:4", 4 },
                { "serviceStateStorageDirPath:/tmp/agent-state", "/tmp/agent-state" },
                { "LaunchAtAgent", true },
                { "StartQaServer", true },
                { "BlockAllNotifications", true },
                { "OnlyNotif:Welcome", "Welcome" },
                { "TAChatIndexUrl:http://127.0.0.1:9/chat", "http://127.0.0.1:9/chat" },
                { "WebNotifUrl:http://127.0.0.1:9/web", "http://127.0.0.1:9/web" },
                { "NotificationFilesPath:/tmp/notifs/", "/tmp/notifs/" },
                { "EnableNotificationsStressTest", true },
                { "StressTestIterationCount:7", 7 },
                { "IsMonitorTrashSubDirectories:false", false },
            };
            var commandLine = ExternalFieldManager.CommandLine;
            // The first tray item is kept so a later reference comparison can show that the menu
            // was built anew.
            var openItem = TrayItems()[0];
            try
            {
                // Appends the options after the existing arguments; the flag message below then
                // makes the agent read them.
                ExternalFieldManager.CommandLine = commandLine.Concat(options.Keys.Select(o => "/" + o)).ToArray();
                Assert.Contains(AgentHost.Run("remote IsStatsQA_EventArgs {\"IsStatsQA\":true}"), l => l.StartsWith("remote: delivered IsStatsQA_EventArgs"));

                // Only the text before the first colon names the option, so the URL values with
                // their own colons still yield TAChatIndexUrl and WebNotifUrl.
                foreach (var option in options)
                    Assert.True(Equals(option.Value, OptionField(option.Key.Split(':')[0]).GetValue(null)), option.Key);
                // A different item object with the same title means the menu was rebuilt, not
                // merely left in place.
                Assert.NotSame(openItem, TrayItems()[0]);
                Assert.Equal(openItem.Title, TrayItems()[0].Title);
            }
            finally
            {
                ExternalFieldManager.CommandLine = commandLine;
                // Sending the flag again after restoring the command line makes the agent read
                // back its original options.
                AgentHost.Run("remote IsStatsQA_EventArgs {\"IsStatsQA\":true}");
            }
        }

        // Job 9, through the remoting message: of the settings only Always enables the chat (the
        // product is not activated, so WhenActivated does not); the change is raised once, and the
        // chat's tray item comes with it.
        [Fact]
        public void ChatActiveRemotingMessageRaisesOnlyRealChanges()
        {
            var raised = new List<bool>();
            EventHandler<ChatActiveChangedEventArgs> handler = (s, e) => raised.Add(e.State);
            // Sets Never through the remote verb before subscribing, so this baseline change is
            // not counted.
            AgentHost.Run("remote ChatActive_EventArgs {\"ChatActive\":\"Never\"}");
            App.ChatActiveChanged += handler;
            try
            {
                // None of these settings enables the chat for an unactivated product, and Never is
                // already the state, so no change may be raised.
                foreach (var setting in new[] { "NotSet", "Hidden", "Blocked", "WhenActivated", "Never" })
                    AgentHost.Run("remoting ActivationEvent {\"ChatActive\":\"" + setting + "\"}");
                Assert.Empty(raised);

                AgentHost.Run("remoting ActivationEvent {\"ChatActive\":\"Always\"}");
                // The second Always is no change, so raised must still hold a single true.
                AgentHost.Run("remoting ActivationEvent {\"ChatActive\":\"Always\"}");
                Assert.Equal(new[] { true }, raised);
                // The tray item may appear after the message returns, so the menu is polled; the
                // probe returns an empty string when found because WaitFor treats null as not yet.
                Assert.NotNull(WaitFor(() => TrayMenu().Contains("\"Chat\"") ? "" : null));

                AgentHost.Run("remoting ActivationEvent {\"ChatActive\":\"Never\"}");
                Assert.Equal(new[] { true, false }, raised);
                Assert.DoesNotContain("\"Chat\"", TrayMenu());
            }
            finally
            {
                App.ChatActiveChanged -= handler;
                // Turns the chat off again for later tests.
                AgentHost.Run("remote ChatActive_EventArgs {\"ChatActive\":\"Never\"}");
            }
        }

        // Job 10: the main product's chat commands reach the chat window through the AppDelegate; a
        // hidden chat stays enabled (tray item kept) and shows again.
        [Fact]
        public void ChatAppCommandsShowSignInAndHideTheChatWindow()
        {
            int signedIn = 0;
            EventHandler<EventArgs> handler = (s, e) => signedIn++;
            var appDelegate = App.AppDelegate;
            // Never followed by Always makes sure this test itself enabled the chat, whatever
            // state an earlier test left.
            AgentHost.Run("remote ChatActive_EventArgs {\"ChatActive\":\"Never\"}");
            AgentHost.Run("remote ChatActive_EventArgs {\"ChatActive\":\"Always\"}");
            appDelegate.SignedIn += handler;
            try
            {
                Assert.NotNull(WaitFor(() => TrayMenu().Contains("\"Chat\"") ? "" : null));
                Assert.Contains(AgentHost.Run("remoting ChatAppCommandEvent {\"Command\":\"show\"}"), l => l.StartsWith("window shown: \"Chat\""));
                AgentHost.Run("remoting ChatAppCommandEvent {\"Command\":\"signedin\"}");
                Assert.Equal(1, signedIn);
                // An unknown command must produce no window line at all.
                var unknown = AgentHost.Run("remoting ChatAppCommandEvent {\"Command\":\"dance\"}");
                Assert.DoesNotContain(unknown, l => l.StartsWith("window"));
                // Hiding must match the whole line, including the window class ChatWindow.
                Assert.Contains(AgentHost.Run("remoting ChatAppCommandEvent {\"Command\":\"hide\"}"), l => l == "window hidden: \"Chat\" (ChatWindow)");
                // Hidden is not disabled, so the tray item stays.
                Assert.Contains("\"Chat\"", TrayMenu());
                Assert.Contains(AgentHost.Run("remoting ChatAppCommandEvent {\"Command\":\"show\"}"), l => l.StartsWith("window shown: \"Chat\""));
            }
            finally
            {
                appDelegate.SignedIn -= handler;
                AgentHost.Run("remote ChatActive_EventArgs {\"ChatActive\":\"Never\"}");
            }
        }

        // Job 11: a TeamViewer command runs once, only when its timestamp is newer than the last of
        // its kind, and the timestamp is remembered; a command TeamViewer does not support only logs.
        [Fact]
        public void TeamViewerCommandRunsOnceWhenNewerAndSupported()
        {
            var processed = new List<TeamViewerCommand>();
            // The lock guards the list in case the event is raised on a thread other than the
            // test's.
            EventHandler<TeamViewerCommandEventArgs> handler = (s, e) => { lock (processed) processed.Add(e.Command); };
            var teamViewer = App.TeamViewerClient;
            long stamp = DateTime.UtcNow.Ticks; // newer than any stamp of an earlier run
            teamViewer.CommandProcessed += handler;
            // Counts the existing statistics lines, so only lines written during this test are
            // checked.
            int statistics = StatisticsLines().Length;
            try
            {
                // With stamp S: S via remote runs; S again and S-1 over remoting are not newer;
                // Key 99 at S+3 is unsupported; S+2 is newer than S for ConnectionStatus. So
                // exactly two ConnectionStatus commands are expected, and S+2 is the stamp stored.
                AgentHost.Run("remote TeamViewerCommand_EventArgs {\"Key\":\"ConnectionStatus\",\"Timestamp\":" + stamp + "}");
                AgentHost.Run("remoting CommandEvent {\"Key\":\"ConnectionStatus\",\"Timestamp\":" + stamp + "}");
                AgentHost.Run("remoting CommandEvent {\"Key\":\"ConnectionStatus\",\"Timestamp\":" + (stamp - 1) + "}");
                AgentHost.Run("remoting CommandEvent {\"Key\":99,\"Timestamp\":" + (stamp + 3) + "}");
                AgentHost.Run("remoting CommandEvent {\"Key\":\"ConnectionStatus\",\"Timestamp\":" + (stamp + 2) + "}");

                // Processing may finish after Run returns, so the test waits for two commands,
                // then calls Idle to let queued work finish before checking the exact list.
                Assert.NotNull(WaitFor(() => { lock (processed) return processed.Count >= 2 ? "" : null; }));
                AgentHost.Idle();
                lock (processed)
                    Assert.Equal(new[] { "ConnectionStatus", "ConnectionStatus" }, processed.Select(c => c.ToString()));
                // The unsupported key must leave no new statistics line that carries it.
                Assert.DoesNotContain(StatisticsLines().Skip(statistics), l => l.Contains("\"Command\":\"99\""));
                // The remembered stamp is read from the registry under a pooled-string prefix
                // followed by the command key.
                Assert.Equal((stamp + 2).ToString(), App.ProductInfo.GetRegistryValue(StringPool.ReadPooledString(1677) + "ConnectionStatus"));
            }
            finally
            {
                teamViewer.CommandProcessed -= handler;
            }
        }

        // Job 12: a web notification is raised only when its id is newer than the last one, and the
        // last id is remembered across a restart (the pop-up that shows it is PopupTests').
        [Fact]
        public void WebNotificationIsRaisedOnlyForANewerIdAndTheLastIdIsRemembered()
        {
            var raised = new List<long>();
            EventHandler<Remote_WebNotif_EventArgs> handler = (s, e) => raised.Add(e.Id);
            // Saves the in-memory last id and the registry value behind it, and puts both back on
            // dispose.
            using (new Watermark("lastWebNotificationId", StringPool.ReadPooledString(1825)))
            {
                // Picks an id above anything seen: a stored last id of 5 gives 105, and a negative
                // last id counts as 0, giving 100.
                long id = Math.Max(Watermark.Get("lastWebNotificationId"), 0) + 100;
                string url = ",\"ContentUrl\":\"http://127.0.0.1:9/web-notification\"}";
                App.WebNotification += handler;
                try
                {
                    AgentHost.Run("remote Remote_WebNotif_EventArgs {\"Id\":" + id + url);
                    AgentHost.Run("remoting Remote_WebNotifEvent {\"Id\":" + id + url);
                    AgentHost.Run("remoting Remote_WebNotifEvent {\"Id\":" + (id - 1) + url);
                    Assert.Equal(new[] { id }, raised);

                    Watermark.Set("lastWebNotificationId", -1L); // as after a restart
                    AgentHost.Run("remoting Remote_WebNotifEvent {\"Id\":" + id + url);
                    AgentHost.Run("remoting Remote_WebNotifEvent {\"Id\":" + (id + 1) + url);
                    Assert.Equal(new[] { id, id + 1 }, raised);
                }
                finally
                {
                    App.WebNotification -= handler;
                }
            }
        }

        // Job 13: the funnel serial goes to the chat backend and (not activated) back to the host, the
        // auto-activation serial to the host; a serial sent twice goes once, and a funnel event that
        // came over remoting is not sent back to the host.
        [Fact]
        public void FunnelAndAutoActivationSerialsAreSentOnce()
        {
            // Fresh serials on each run, so the agent's memory of serials already sent cannot
            // swallow them.
            string funnel = "F-" + Guid.NewGuid().ToString("N");
            string activation = "A-" + Guid.NewGuid().ToString("N");
            string remotingFunnel = "R-" + Guid.NewGuid().ToString("N");

            // A new funnel serial over remote yields two product lines: first the chat info
            // message ending in the quoted serial, then the forward to the host.
            var first = ProductLines(AgentHost.Run("remote PAFunnel_EventArgs {\"SerialNumber\":\"" + funnel + "\"}"));
            Assert.Equal(2, first.Length);
            Assert.StartsWith("Chat_SendInfoMsg ", first[0]);
            Assert.EndsWith("\"" + funnel + "\"", first[0]);
            Assert.Equal("SendToApp_Remoting GroupSyncHost PAFunnelEvent {\"SerialNumber\":\"" + funnel + "\"}", first[1]);
            // The same serial again, now over remoting, yields nothing.
            Assert.Empty(ProductLines(AgentHost.Run("remoting PAFunnelEvent {\"SerialNumber\":\"" + funnel + "\"}")));

            // A serial first seen over remoting goes to the chat only, not back to the host it
            // came from.
            var fromRemoting = ProductLines(AgentHost.Run("remoting PAFunnelEvent {\"SerialNumber\":\"" + remotingFunnel + "\"}"));
            Assert.Single(fromRemoting);
            Assert.StartsWith("Chat_SendInfoMsg ", fromRemoting[0]);

            Assert.Equal(new[] { "SendToApp_Remoting GroupSyncHost AutoActivationEvent {\"SerialNumber\":\"" + activation + "\"}" },
                ProductLines(AgentHost.Run("remote AutoActivation_EventArgs {\"SerialNumber\":\"" + activation + "\"}")));
            // The repeated activation serial yields nothing.
            Assert.Empty(ProductLines(AgentHost.Run("remote AutoActivation_EventArgs {\"SerialNumber\":\"" + activation + "\"}")));
        }

        // Job 14: the main product's last mouse event reaches the triggers' idle rules (raised as
        // MainApplication.MouseEvent), and the buy-now time is taken.
        [Fact]
        public void MouseActivityFeedsTheIdleRulesAndBuyNowTimeIsTaken()
        {
            var trigger = new DefaultIdleCondition("idle-rules", new Condition[0]); // as the loader makes one
            var seen = new List<DateTime?>();
            // The mouse data travels in the event's sender, not its args; a sender of any other
            // type records null.
            EventHandler<EventArgs> handler = (s, e) => seen.Add((s as MainApp_MouseEvent_Args)?.LastMouseEvent);
            DateTime lastMouse = DateTime.UtcNow.AddDays(-10);
            MainApplication.MouseEvent += handler;
            try
            {
                // The time is sent in UTC with a Z suffix, ten days back.
                AgentHost.Run("remoting SmcMouseOverCounter {\"LastMouseEvent\":\"" + lastMouse.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}");

                Assert.Single(seen);
                // Ten days is 864000 seconds; the range allows 5 seconds below that and a minute
                // above as slack.
                int idleSeconds = IdleCondition.GetSecondsSinceFileWrite();
                Assert.InRange(idleSeconds, 10 * 86400 - 5, 10 * 86400 + 60);
            }
            finally
            {
                MainApplication.MouseEvent -= handler;
                // Detaches the trigger made above from the agent.
                trigger.Detach();
            }

            // One second earlier than now, as slack for the lower bound.
            DateTime before = DateTime.Now.AddSeconds(-1);
            AgentHost.Run("remoting SmcBuyNowTimestamp");
            Assert.InRange(AppStatisticsManager._lastBuyNow_Time, before, DateTime.Now);
        }

        // ----- helpers -----

        static string[] ProductLines(string[] lines)
        {
            // For example, "main product <- X" becomes "X"; lines without the prefix are dropped.
            return lines.Where(l => l.StartsWith(ToProduct)).Select(l => l.Substring(ToProduct.Length)).ToArray();
        }

        static string[] StatisticsLines()
        {
            string path = StatisticsController.FilePath;
            // No file yet means no lines.
            if (!File.Exists(path))
                return new string[0];
            // Read and Delete sharing lets the open succeed while another handle has the file open
            // for writing or deleting.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static string[] TrayMenu()
        {
            // Takes the status item line of the menu dump and the text after "menu: [", whose
            // length is 7. For menu: ["Open", "Chat"] it returns "Open" and "Chat" with their
            // quotes, which is why callers look for the quoted title. First throws if no such line
            // exists.
            var line = AgentHost.Run("menu").First(l => l.StartsWith("status item"));
            return line.Substring(line.IndexOf("menu: [", StringComparison.Ordinal) + 7).TrimEnd(']').Split(new[] { ", " }, StringSplitOptions.None);
        }

        static NSMenuItem[] TrayItems()
        {
            // Reads the controller's private menu field by reflection, so the items are the live
            // NSMenuItem objects.
            var menu = (NSMenu)typeof(StatusMenuController).GetField("menu", Instance).GetValue(App.AppDelegate.StatusMenu);
            return menu.Items;
        }

        static FieldInfo OptionField(string name)
        {
            // Scans every static field declared in the agent's assembly for an
            // ExternalFieldAttribute whose Name matches, ignoring case. Single throws when none or
            // more than one matches, which fails the test.
            return typeof(MainApplication).Assembly.GetTypes()
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Single(f => string.Equals(f.GetCustomAttribute<ExternalFieldAttribute>()?.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        static string WaitFor(Func<string> probe, int seconds = 10)
        {
            // Polls until the probe returns non-null or the time runs out. Each round calls Idle
            // first so queued work runs, then sleeps 20 ms between rounds. The probe runs at least
            // once even with zero seconds, and null is returned on timeout.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                AgentHost.Idle();
                string result = probe();
                if (result != null || DateTime.UtcNow > until)
                    return result;
                Thread.Sleep(20);
            }
        }

        // Keeps a watermark of MainApplication and the registry values behind it, and puts them back.
        sealed class Watermark : IDisposable
        {
            readonly string field;
            readonly long value;
            /// <summary>
            /// Registry values saved at construction, keyed by name.
            /// </summary>
            readonly Dictionary<string, object> stored = new Dictionary<string, object>();

            public Watermark(string field, params string[] keys)
            {
                this.field = field;
                // The field is read once, at construction, so Dispose restores the value from
                // before the test.
                value = Get(field);
                foreach (string key in keys)
                    stored[key] = App.ProductInfo.GetRegistryValue(key);
            }

            public static long Get(string field)
            {
                long value = 0;
                // Runs on the main thread; the field must hold a long, or the unboxing cast
                // throws.
                AgentHost.OnMain(() => value = (long)typeof(MainApplication).GetField(field, Instance).GetValue(App));
                return value;
            }

            public static void Set(string field, long value)
            {
                AgentHost.OnMain(() => typeof(MainApplication).GetField(field, Instance).SetValue(App, value));
            }

            public void Dispose()
            {
                Set(field, value);
                foreach (var entry in stored)
                    App.ProductInfo.SetRegistryValue(entry.Key, entry.Value, Microsoft.Win32.RegistryValueKind.String, true);
            }
        }
    }
}
