using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Notifications;
using TrayAgent.Notifications;
using Xunit;

namespace TrayAgent.Tests
{
    // The pop-up panel (jobs 19-21) as the agent's notification manager shows it, driven from the
    // console as a user would (mouse, clicks, page elements).
    public class PopupTests
    {
        // Shows one notification now, as the scheduler does once its trigger holds.
        static NotificationInfo Show(string title, Action<NotificationInfo> configure = null)
        {
            var info = Pipeline.Info(title, "now");
            configure?.Invoke(info);
            int mark = AgentHost.Mark;
            Pipeline.Load(new[] { info }, new DefaultIdleCondition("now", new Condition[0]));
            Assert.NotNull(Pipeline.WaitShown(mark, title));
            return info;
        }

        static string PanelLine()
        {
            return AgentHost.Run("windows").FirstOrDefault(l => l.Contains("(NotifPanel)"));
        }

        // Job 19: the panel of an action notification shows its title, message and launch button; the
        // close and "Don't show again" buttons come up when the mouse is over it.
        [Fact]
        public void PanelShowsTitleMessageAndTheButtonsOfItsKind()
        {
            try
            {
                Show("Panel title", info => info.Message = "Panel message");

                Assert.Equal("window: \"\" (NotifPanel) texts: [\"Panel title\", \"Panel message\"] buttons: [\"Open it\"]", PanelLine());
                AgentHost.Run("mouse enter (NotifPanel)");
                Assert.Contains("buttons: [\"Open it\", \"Don't show again\", \"#_closeButtonOutlet\"]", PanelLine());
                AgentHost.Run("mouse exit (NotifPanel)");
            }
            finally
            {
                Pipeline.Clear();
            }
        }

        // Jobs 19 and 21: Launch runs the notification's submit command once (its URL in the browser)
        // and closes the panel.
        [Fact]
        public void LaunchOpensTheSubmitUrlOnceAndCloses()
        {
            try
            {
                var info = Show("Launch me", i =>
                {
                    i.SubmitCommand = NotificationAction.OpenUrl;
                    i.BuyNowUrl = "/buy/now";
                });

                var lines = AgentHost.Run("click \"Open it\"");

                var opened = lines.Where(l => l.StartsWith("browser <- ")).ToArray();
                Assert.Single(opened);
                Assert.Contains("/buy/now?", opened[0]);
                Assert.Contains("n=" + info.Name, opened[0]);
                Assert.Contains(lines, l => l.StartsWith("window hidden:") && l.Contains("(NotifPanel)"));
            }
            finally
            {
                Pipeline.Clear();
            }
        }

        // Jobs 19 and 21: Close runs the reject command (the main product, which is not running, is
        // launched) and closes the panel.
        [Fact]
        public void CloseRunsTheRejectCommandAndCloses()
        {
            try
            {
                Show("Close me", i => i.RejectCommand = NotificationAction.StartMainApplication);

                AgentHost.Run("mouse enter (NotifPanel)");
                var lines = AgentHost.Run("click _closeButtonOutlet");

                Assert.Contains("main product <- LaunchApplication \"MainProduct\" \"X-PC\"", lines);
                Assert.Contains(lines, l => l.StartsWith("window hidden:") && l.Contains("(NotifPanel)"));
                Assert.DoesNotContain(lines, l => l.StartsWith("browser <- "));
            }
            finally
            {
                Pipeline.Clear();
            }
        }

        // Job 21: the cleanup rescan first removes the plugin results the main product stored (a
        // folder), then asks it for the scan.
        [Fact]
        public void RescanRemovesTheStoredPluginResultsAndStartsTheScan()
        {
            AgentHost.Start();
            string saved = MainApplication.ServiceStateStorageDirPath;
            string state = Path.Combine(AgentHost.WorkDirectory, "state-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(state, "Cleaner"));
            File.WriteAllText(Path.Combine(state, "Cleaner", "event.json"), "{}");
            MainApplication.ServiceStateStorageDirPath = state;
            try
            {
                Show("Rescan", i => i.SubmitCommand = NotificationAction.SelectAutoCleanupPluginAndStartReScan);

                var lines = AgentHost.Run("click \"Open it\"");

                Assert.False(Directory.Exists(state));
                Assert.Contains(lines, l => l.StartsWith("main product <- "));
            }
            finally
            {
                MainApplication.ServiceStateStorageDirPath = saved;
                Pipeline.Clear();
            }
        }

        // Job 19: "Don't show again" closes the panel and blocks the kind; a notification of that kind
        // then no longer shows.
        [Fact]
        public void DontShowAgainBlocksTheKind()
        {
            var blocker = NotificationBlocker.Instance;
            try
            {
                Show("Block me");
                AgentHost.Run("mouse enter (NotifPanel)");
                var lines = AgentHost.Run("click \"Don't show again\"");

                Assert.Contains(lines, l => l.StartsWith("window hidden:") && l.Contains("(NotifPanel)"));
                Assert.True(blocker.IsBlocked(NotificationKind.NotificationResult));

                int mark = AgentHost.Mark;
                Pipeline.Load(new[] { Pipeline.Info("Blocked kind", "now") }, new DefaultIdleCondition("now", new Condition[0]));
                Assert.Null(Pipeline.WaitShown(mark, "Blocked kind", 1));
            }
            finally
            {
                Pipeline.Clear();
                if (blocker.IsBlocked(NotificationKind.NotificationResult))
                    blocker.Unblock(NotificationKind.NotificationResult);
            }
        }

        // Job 19: the panel closes by itself after the notification's display timeout, but not while
        // the mouse is over it. The panel of that kind has shown a notification with another timeout
        // before.
        [Fact]
        public void TimeoutClosesThePanelUnlessHovered()
        {
            try
            {
                Show("Long timeout", i => i.DisplayTimeoutSeconds = 30);
                Pipeline.ClosePanel();

                Show("Short timeout", i => i.DisplayTimeoutSeconds = 1);
                Assert.Single(Pipeline.Panel.PanelWindow.ContentView.Subviews[0].TrackingAreas());
                AgentHost.Run("mouse enter (NotifPanel)");
                Thread.Sleep(1500);
                Assert.Contains("Short timeout", PanelLine());

                int mark = AgentHost.Mark;
                AgentHost.Run("mouse exit (NotifPanel)");
                Assert.NotNull(Pipeline.WaitHidden(mark, 3));
            }
            finally
            {
                Pipeline.Clear();
            }
        }

        // The policy's decisions behind job 19: one notice at a time (a second request while the
        // panel is up is refused, not queued) and the BlockAllNotifications option refuses all.
        [Fact]
        public void PolicyRefusesWhileThePanelIsUpAndWhenAllAreBlocked()
        {
            var blockAll = typeof(PopupPolicy).GetField("s_Block_All_Notifications", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                var first = Pipeline.Factory.BuildNotification(Pipeline.Info("First notice"), null);
                var second = Pipeline.Factory.BuildNotification(Pipeline.Info("Second notice"), null);
                int mark = AgentHost.Mark;

                Assert.True(first.TryShow(null));
                Assert.NotNull(Pipeline.WaitShown(mark, "First notice"));
                Assert.False(second.TryShow(null));
                // A show that reaches the panel while it is up is refused there too, and the panel
                // keeps its own notification.
                var secondItem = (Notification)typeof(ExtraInfo).GetMethod("PeekItem", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(second, null);
                AgentHost.OnMain(() => Pipeline.Panel.Show(secondItem, DisplayPosition.TopRight, DisplayEffect.Splash));
                Assert.Equal("First notice", Pipeline.Panel.CurrentItem.Title);
                Pipeline.ClosePanel();
                Assert.Null(Pipeline.WaitShown(mark, "Second notice", 1));

                blockAll.SetValue(null, (bool?)true);
                Assert.False(second.TryShow(null));
                Assert.Null(Pipeline.WaitShown(mark, "Second notice", 1));
            }
            finally
            {
                blockAll.SetValue(null, (bool?)false);
                Pipeline.Clear();
            }
        }

        // Job 20: the web pop-up loads its page; a click on an element bound by CSS class runs its
        // action (the support wizard of the main product) and closes the pop-up.
        [Fact]
        public void WebPopupRunsTheActionOfAClassBoundElement()
        {
            AgentHost.Start();
            using (var server = new LocalServer(AgentHost.ServerPort))
            {
                server.Add("/help.html", "<html><body><p id=\"t\">Need help?</p><div class=\"askTSHelp\" id=\"help\">Ask us</div></body></html>");
                try
                {
                    Web.LoadQueue();
                    int mark = AgentHost.Mark;
                    Web.Send(Web.NextId(), "/help.html");
                    Assert.NotNull(Pipeline.WaitShown(mark, "Need help?"));

                    var lines = AgentHost.Run("dom \"\" .askTSHelp");

                    Assert.Contains("main product <- ShowSupportWizard Help \"MainProduct\"", lines);
                    Assert.Contains(lines, l => l.StartsWith("window hidden:") && l.Contains("(NotifPanel)"));
                }
                finally
                {
                    Pipeline.Clear();
                }
            }
        }

        // Job 20: a `changeUrl` link of the page opens its URL in the browser instead of in the pop-up.
        [Fact]
        public void WebPopupChangeUrlLinkOpensItsUrlInTheBrowser()
        {
            AgentHost.Start();
            using (var server = new LocalServer(AgentHost.ServerPort))
            {
                server.Add("/link.html", "<html><body><p>Read more</p><a id=\"more\" href=\"#\" changeUrl=\"http://127.0.0.1:9/more/info\">More</a></body></html>");
                try
                {
                    Web.LoadQueue();
                    int mark = AgentHost.Mark;
                    Web.Send(Web.NextId(), "/link.html");
                    Assert.NotNull(Pipeline.WaitShown(mark, "Read more"));

                    var lines = AgentHost.Run("dom \"\" #more");

                    Assert.Single(lines, l => l.StartsWith("browser <- ") && l.Contains("http://127.0.0.1:9/more/info"));
                    Assert.Contains(lines, l => l.EndsWith("default prevented"));
                    Assert.Contains(lines, l => l.StartsWith("window hidden:") && l.Contains("(NotifPanel)"));
                }
                finally
                {
                    Pipeline.Clear();
                }
            }
        }

        // Job 20: a configured web notification loads its content URL, with its size and position
        // options in the query, in the pop-up.
        [Fact]
        public void ConfiguredWebNotificationLoadsItsContentUrlWithItsOptions()
        {
            AgentHost.Start();
            using (var server = new LocalServer(AgentHost.ServerPort))
            {
                server.Add("/content.html", "<html><body><p>Configured page</p></body></html>");
                try
                {
                    var info = Pipeline.Info("web", "now");
                    info.Kind = NotificationKind.WebNotification;
                    info.ContentUrl = "http://127.0.0.1:" + AgentHost.ServerPort + "/content.html?x=1";
                    info.Width = 300;
                    info.Height = 200;
                    info.DisplayPosition = DisplayPosition.Center;
                    info.JDatFreeDiskSpace = 1;
                    int mark = AgentHost.Mark;
                    Pipeline.Load(new[] { info }, new DefaultIdleCondition("now", new Condition[0]));

                    Assert.Equal("window shown: \"\" (NotifPanel) texts: [\"Configured page\"] buttons: []", Pipeline.WaitShown(mark, "Configured page"));
                    Assert.Contains(server.Requests, r => r.StartsWith("/content.html?x=1&Width=300&Height=200&DisplayPosition=Center&"));
                    Assert.Contains(server.Requests, r => r.Contains("&ae_Notification_Disk_Info=") && !r.Contains("&&"));
                }
                finally
                {
                    Pipeline.Clear();
                }
            }
        }

        // Job 20: a page that fails to load shows the failure page in the pop-up (its text is a hidden
        // string, so the page is empty here) instead of leaving the panel stuck unseen.
        [Fact]
        public void WebPopupWithAFailingPageShowsTheFailurePage()
        {
            try
            {
                Web.LoadQueue();
                int mark = AgentHost.Mark;
                Web.Send(Web.NextId(), "/gone.html", LocalServer.FreePort());

                Assert.NotNull(AgentHost.WaitForLine(mark, l => l.StartsWith("page failed")));
                Assert.Equal("window shown: \"\" (NotifPanel) texts: [] buttons: []", Pipeline.WaitShown(mark, "(NotifPanel)"));
                Assert.True(Pipeline.Policy.IsDisplaying());
            }
            finally
            {
                Pipeline.Clear();
            }
        }
    }
}
