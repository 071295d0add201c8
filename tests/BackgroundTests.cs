/*
 * Tests the tray agent running in this process, started by AgentHost.Start, covering three areas.
 * The statistics file is polled for start-up events. FatalException is shown to wait while an
 * update download is held open by a loopback listener. Plugin results written to disk are read
 * back by a PluginEventTrigger. Private agent state is reached through reflection, and anything
 * changed is restored in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BellaRio.AppEvents;
using GSClient;
using Notifications;
using Xunit;

namespace TrayAgent.Tests
{
    public class BackgroundTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test in the class.
        /// </summary>
        public BackgroundTests()
        {
            AgentHost.Start();
        }

        [Fact]
        public void StartUpFactsAreAppendedToTheStatisticsFile()
        {
            string[] lines = new string[0];
            // Polls every 50 ms for up to 10 s; if the deadline passes, the assertions below run
            // on whatever lines were read last.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!lines.Any(l => l.Contains("\"event\":\"installed_applications\"")) && DateTime.UtcNow < until)
            {
                Thread.Sleep(50);
                lines = UpdaterTests.StatisticsLines();
            }

            // The drive details sit inside the line as escaped JSON, so the removable flag is
            // matched with escaped quotes; a removable drive must not be reported.
            Assert.Contains(lines, l => l.Contains("\"event\":\"HardDriveInformation\"") && l.Contains("TotalSize") && !l.Contains("\\\"Removable\\\":true"));
            Assert.Contains(lines, l => l.Contains("\"event\":\"installed_applications\""));
        }

        [Fact]
        public void FatalExceptionWaitsWhileAnUpdateIsQueued()
        {
            // A crash within 10 s of start is first throttled for 10 s; this test is about the queued update,
            // so the agent's start is moved back for its length.
            var startTime = typeof(MainApplication).GetField("startTime", BindingFlags.NonPublic | BindingFlags.Instance);
            // The real start time is kept so the finally block can restore it; one minute back is
            // past the 10 s throttle.
            var started = startTime.GetValue(MainApplication.Current);
            startTime.SetValue(MainApplication.Current, DateTime.Now.AddMinutes(-1));
            UpdaterTests.WaitForStartCheck();

            // The package server takes the download request and answers only when released.
            var packageServer = new TcpListener(IPAddress.Loopback, 0);
            packageServer.Start();
            int packagePort = ((IPEndPoint)packageServer.LocalEndpoint).Port;
            TcpClient held = null;
            var asked = new ManualResetEventSlim();
            // The accepted connection is never answered, so the download stays pending and the
            // update stays queued; asked marks that the request arrived.
            Background(() => { held = packageServer.AcceptTcpClient(); asked.Set(); });
            try
            {
                using (var server = new LocalServer(AgentHost.ServerPort))
                {
                    // The check's answer points the package URL at the held listener.
                    server.Add("/update/check", "version=2.0.0.0\ntype=\nurl=http://127.0.0.1:" + packagePort + "/held.pkg");
                    // The check runs on its own thread because it blocks on the held download;
                    // Join later shows when it has returned.
                    var check = Background(() => MainApplication.Current.updateChecker.RunCheck());
                    Assert.True(asked.Wait(10000), "the package was not asked for");
                    Assert.True(AppUpdateChecker.IsUpdateQueued());

                    var fatal = Background(() => MainApplication.Current.FatalException());
                    // A false Join after 1.5 s means FatalException is still blocked.
                    Assert.False(fatal.Join(1500), "FatalException did not wait for the queued update");

                    // Closing the held connection ends the download, which should release the
                    // check and then FatalException.
                    held.Close();
                    Assert.True(check.Join(10000));
                    Assert.True(fatal.Join(3000), "FatalException still waits after the update ended");
                }
            }
            finally
            {
                // Closed again in case an assertion failed earlier; the null check covers a
                // request that never arrived.
                held?.Close();
                packageServer.Stop();
                startTime.SetValue(MainApplication.Current, started);
            }
        }

        /// <summary>
        /// Exceptions are swallowed so a failing action cannot bring down the test run; background
        /// threads do not keep the process alive if they stay blocked.
        /// </summary>
        static Thread Background(Action action)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        // The state the trigger waits for is a hidden string (it reads "" here), so the stored results
        // below name it as "".
        static string StoredEvent(string plugin, string operation, long size, int count)
        {
            return "{\"timeUtc\":\"2026-12-13T10:00:00Z\",\"app\":{\"Name\":\"MainProduct\",\"Id\":1234},"
                + "\"actor\":{\"$type\":\"PluginActorInfo\",\"actor\":\"Plugin\",\"name\":\"" + plugin + "\"},"
                + "\"action\":{\"$type\":\"PluginActionInfo\",\"type\":\"Clean\",\"operation\":\"" + operation + "\",\"prevState\":\"Running\",\"state\":\"\"},"
                + "\"result\":{\"$type\":\"PluginResultInfo\",\"size\":" + size + ",\"count\":" + count + "}}";
        }

        static MessageStorage<AppEvent> Storage(string plugin, string storedEvent)
        {
            // A new folder per call keeps each test's stored result apart from the others.
            string folder = Path.Combine(AgentHost.WorkDirectory, "plugin-results-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, plugin));
            File.WriteAllText(Path.Combine(folder, plugin, MessageStorage<AppEvent>.EventFileName), storedEvent);
            return new MessageStorage<AppEvent>(folder);
        }

        static AppEventReceiver AgentReceiver
        {
            // Reads the running agent's private receiver so the trigger hears the same events the
            // agent delivers.
            get { return (AppEventReceiver)typeof(MainApplication).GetField("appEventReceiver", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(MainApplication.Current); }
        }

        [Fact]
        public void StoredPluginResultIsReadBackByThePluginTrigger()
        {
            var storage = Storage("Cleaner", StoredEvent("Cleaner", "Clean", 5000000, 12));
            // A size of 5000000 is at least 1000000 and a count of 12 is at least 10, so the
            // trigger should be active.
            var trigger = new PluginEventTrigger("cleaner-result", new Condition[0], AgentReceiver, storage)
            {
                Plugin = "Cleaner", Operation = "Clean", MinSize = 1000000, MinCount = 10,
            };
            try
            {
                Assert.True(trigger.IsActive());
                // Compared to 3 decimal places: 12 / 50.0 = 0.24.
                Assert.Equal(12 / 50.0, trigger.ProgressRatio, 3);
            }
            finally
            {
                // Detached even on failure, so the trigger stops listening to the shared receiver.
                trigger.Detach();
            }
        }

        [Fact]
        public void StoredResultIsJudgedOnceUntilThePluginReportsAgain()
        {
            var storage = Storage("Scanner", StoredEvent("Scanner", "Clean", 500, 1));
            var trigger = new PluginEventTrigger("scanner-result", new Condition[0], AgentReceiver, storage)
            {
                Plugin = "Scanner", Operation = "Clean", MinSize = 1000000,
            };
            try
            {
                // A size of 500 is below MinSize, so the trigger is inactive.
                Assert.False(trigger.IsActive());
                File.WriteAllText(Path.Combine(storage.DirectoryPath, "Scanner", MessageStorage<AppEvent>.EventFileName), StoredEvent("Scanner", "Clean", 2000000, 3));
                // Rewriting the file with a passing result does not change the answer, because the
                // stored result is judged only once.
                Assert.False(trigger.IsActive());

                // Delivering the event through the console reaches the receiver, and its size of
                // 2000000 passes.
                var lines = AgentHost.Run("gs AppEvent " + StoredEvent("Scanner", "Clean", 2000000, 3));

                Assert.Contains(lines, l => l.StartsWith("gs: delivered AppEvent"));
                Assert.True(trigger.IsActive());
            }
            finally
            {
                trigger.Detach();
            }
        }
    }
}
