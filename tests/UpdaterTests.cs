using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Notifications;
using Util.Statistics;
using Xunit;

namespace TrayAgent.Tests
{
    // The update check (AppUpdateChecker, made in MainApplication.PostInitialize; its timer checks at start
    // and every 15 minutes), run through the agent's own checker against a server on this machine. The
    // updater's file names are hidden strings: the download target is then the update folder itself, so
    // every download stops there and no version, parameter or flag file is written.
    public class UpdaterTests
    {
        const string CheckPath = "/update/check";
        const string PackagePath = "/packages/MainProduct-2.0.0.0.pkg";

        public UpdaterTests()
        {
            AgentHost.Start();
            WaitForStartCheck();
        }

        // The timer's check at start runs on its own thread, and a check asked for meanwhile is skipped:
        // wait until that one has been made and ended.
        internal static void WaitForStartCheck()
        {
            var lastCheckUrl = typeof(AppUpdateChecker).GetField("lastCheckUrl", BindingFlags.NonPublic | BindingFlags.Static);
            var runningChecks = typeof(AppUpdateChecker).GetField("runningChecks", BindingFlags.NonPublic | BindingFlags.Static);
            var until = DateTime.UtcNow.AddSeconds(10);
            while ((lastCheckUrl.GetValue(null) == null || (int)runningChecks.GetValue(null) != 0) && DateTime.UtcNow < until)
                Thread.Sleep(20);
        }

        static AppUpdateChecker Checker
        {
            get { return MainApplication.Current.updateChecker; }
        }

        static string[] Check(LocalServer server, string reply)
        {
            server.Add(CheckPath, reply);
            server.Add(PackagePath, "package");
            int before = server.Requests.Length;
            Checker.RunCheck();
            return server.Requests.Skip(before).ToArray();
        }

        [Fact]
        public void CheckAsksTheUpdateServerAndFetchesTheNewerPackage()
        {
            using (var server = new LocalServer(AgentHost.ServerPort))
            {
                var requests = Check(server, "version=2.0.0.0\nchangeset=2000\ntype=\ninstalltype=\nurl=packages/MainProduct-2.0.0.0.pkg\n");

                Assert.Equal(2, requests.Length);
                Assert.StartsWith(CheckPath + "?app=com.example.mainproduct&v=1.0.0.0&cs=1000&cfg=", requests[0]);
                Assert.StartsWith(PackagePath + "?app=com.example.mainproduct&v=1.0.0.0&cfg=", requests[1]);
                // The failed download (hidden file name) leaves nothing queued for FatalException to wait on.
                Assert.False(AppUpdateChecker.IsUpdateQueued());
            }
        }

        // `type=` names the first update type (a hidden string, ""), which only skips an equal version.
        [Theory]
        [InlineData("noupdate=1\nversion=2.0.0.0\ntype=\nurl=packages/MainProduct-2.0.0.0.pkg", false)]
        [InlineData("version=1.0.0.0\nchangeset=1000\ntype=\nurl=packages/MainProduct-2.0.0.0.pkg", false)]
        [InlineData("version=1.0.0.0\nchangeset=1001\ntype=\nurl=packages/MainProduct-2.0.0.0.pkg", true)]
        [InlineData("version=0.9.0.0\ntype=\nurl=packages/MainProduct-2.0.0.0.pkg", true)]
        [InlineData("version=2.0.0.0\nurl=packages/MainProduct-2.0.0.0.pkg", false)]
        public void ReplyDecidesWhetherThePackageIsFetched(string reply, bool fetched)
        {
            using (var server = new LocalServer(AgentHost.ServerPort))
            {
                var requests = Check(server, reply);

                Assert.StartsWith(CheckPath + "?", requests[0]);
                Assert.Equal(fetched, requests.Any(r => r.StartsWith(PackagePath + "?", StringComparison.Ordinal)));
            }
        }

        [Fact]
        public void UnreadableReplyIsRecordedAsUpdaterError()
        {
            // The checker logs and records at most ten replies a run; start this test's count afresh.
            typeof(AppUpdateChecker).GetField("responseLogCount", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            int lines = StatisticsLines().Length;
            using (var server = new LocalServer(AgentHost.ServerPort))
            {
                var requests = Check(server, "this is no update reply");

                Assert.Single(requests);
                string port = AgentHost.ServerPort.ToString();
                Assert.Contains(StatisticsLines().Skip(lines), l => l.Contains("\"event\":\"UpdaterError\"")
                    && l.Contains("\"Url\":\"http://127.0.0.1:" + port + CheckPath + "?app=com.example.mainproduct"));
            }
        }

        [Fact]
        public void ServerDownMarksTheInternetConnectionDown()
        {
            using (var server = new LocalServer(AgentHost.ServerPort))
            {
                Check(server, "noupdate=1");
                Assert.True(AppStatisticsManager.Check_HasInternetConnection());
            }

            Checker.RunCheck();

            Assert.False(AppStatisticsManager.Check_HasInternetConnection());
        }

        [Fact]
        public void ReplySettingsReachTheStatisticsSettings()
        {
            int before = RemoteSettings._sendNLog;
            try
            {
                using (var server = new LocalServer(AgentHost.ServerPort))
                {
                    Check(server, "noupdate=1\nsetting.sendNLog=" + (before + 7));
                }
                var until = DateTime.UtcNow.AddSeconds(5);
                while (RemoteSettings._sendNLog != before + 7 && DateTime.UtcNow < until)
                    Thread.Sleep(20);

                Assert.Equal(before + 7, RemoteSettings._sendNLog);
            }
            finally
            {
                RemoteSettings._sendNLog = before;
            }
        }

        internal static string[] StatisticsLines()
        {
            string path = Path.Combine(AgentHost.DataDirectory, "statistics.log");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }
    }
}
