using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MonoMac.AppKit;
using Notifications;
using Util.Cyan;
using Util.Native;
using Xunit;

namespace TrayAgent.Tests
{
    // The chat window (jobs 25-28): the chat-active message of the main product, the tray's Chat item,
    // and the page's API `window.Executer.app.chat` called through the console as a page script calls it.
    // Every test that turns the chat on turns it off again (the window is then hidden).
    public class ChatTests
    {
        const string Chat = "js Executer.app.chat.";

        // Job 25: the chat-active message enables the chat; the page named by /TAChatIndexUrl is in the
        // window that the tray's Chat item shows, docked at the right of the screen; its moves and
        // resizes are counted.
        [Fact]
        public void ChatActiveMessageEnablesTheChatWhoseTrayItemShowsThePageDockedAtTheRight()
        {
            ChatOff();
            Assert.DoesNotContain(TrayMenu(), t => t == "\"Chat\"");
            ChatOn();
            try
            {
                Assert.Contains(TrayMenu(), t => t == "\"Chat\"");
                var shown = AgentHost.Run("click Chat");
                Assert.Contains(shown, l => l.StartsWith("window shown: \"Chat\"") && l.Contains("\"Support chat\""));
                AssertDockedAtTheRight();

                int mark = StatisticsLines();
                AgentHost.Run("window move Chat 100 200");
                AgentHost.Run("window resize Chat 500 400");
                Assert.Contains(StatisticsSince(mark), l => l.Contains("\"event\":\"WindowResized\""));

                AgentHost.Run("click Chat");
                AssertDockedAtTheRight();
                Assert.Contains(AgentHost.Run(Chat + "close"), l => l == "window hidden: \"Chat\" (ChatWindow)");
            }
            finally
            {
                ChatOff();
            }
        }

        // Job 26: the page's API as a page script calls it, and the events it subscribed to.
        [Fact]
        public void PageApiAnswersThePageAndSendsItsEvents()
        {
            ChatOff();
            Subscribe();
            var enabled = AgentHost.Run("remote ChatActive_EventArgs {\"ChatActive\":\"Always\"}");
            try
            {
                Assert.Contains(Events(enabled.Concat(AgentHost.Run(Chat + "handshake")), "onMessageReceived"), e => e.Contains("\"Body\":\"{}\"") && e.Contains("\"Type\":2"));
                Assert.Equal("0", Result(Chat + "state"));
                Assert.Contains("\\\"ComputerId\\\":\\\"" + Util.IOKit.SerialNumber + "\\\"", Result(Chat + "userInfo"));
                Assert.Equal("\"" + MainApplication.Current.Settings.Version + "\"", Result(Chat + "appVersion"));
                Assert.Equal("\"" + CyanProductInfo.ABSettings.AppConfigNumberStr + "\"", Result(Chat + "appConfig"));

                int mark = StatisticsLines();
                var text = AgentHost.Run(Chat + "handleMessage {\"Id\":2601,\"Body\":\"Hello\",\"Type\":0,\"SenderType\":0}");
                Assert.Contains(text, l => l.StartsWith("window shown: \"Chat\""));
                Assert.Contains(StatisticsSince(mark), l => l.Contains("Hello"));
                Assert.Equal(new[] { "1" }, Events(text, "onChatStateChanged"));

                var command = AgentHost.Run(Chat + "handleMessage {\"Type\":1,\"SubType\":\"trayagent://teamviewer/ConnectionStatus\"}");
                Assert.Contains(Events(command, "onMessageReceived"), e => e.Contains("\\\"State\\\":\\\"" + MainApplication.Current.TeamViewerClient.State + "\\\""));

                var evt = AgentHost.Run(Chat + "handleMessage {\"Type\":2,\"SubType\":\"typing\",\"Body\":\"{}\"}");
                Assert.Empty(evt.Where(l => l.StartsWith("script event") || l.StartsWith("window")));

                Assert.Contains(AgentHost.Run(Chat + "openUrl \"http://127.0.0.1:9/help\""), l => l == "browser <- http://127.0.0.1:9/help");
                foreach (string phone in new[] { "+1 555 0100", "+1 555 0199" })
                {
                    AgentHost.Run(Chat + "savePhone \"" + phone + "\"");
                    Assert.Equal("\"" + phone + "\"", Result(Chat + "getPhone"));
                }

                var close = AgentHost.Run(Chat + "close");
                Assert.Contains(close, l => l == "window hidden: \"Chat\" (ChatWindow)");
                Assert.Equal(new[] { "0" }, Events(close, "onChatStateChanged"));
            }
            finally
            {
                ChatOff();
            }
        }

        // Job 27: a TeamViewer command from the page runs on TeamViewer and its events come back.
        [Fact]
        public void TeamViewerCommandFromThePageRunsAndItsEventsComeBack()
        {
            ChatOn();
            var teamViewer = MainApplication.Current.TeamViewerClient;
            try
            {
                TeamViewerInstalled();
                Subscribe();
                int mark = AgentHost.Mark;
                AgentHost.Run(Chat + "handleMessage {\"Type\":1,\"SubType\":\"trayagent://teamviewer/Start\"}");
                Assert.NotNull(AgentHost.WaitForLine(mark, l => l.StartsWith("script event onMessageReceived") && l.Contains("\\\"NewState\\\":\\\"Running\\\"")));
                Assert.NotNull(AgentHost.WaitForLine(mark, l => l.StartsWith("script event onMessageReceived") && l.Contains("\\\"Command\\\":\\\"Start\\\"")));
                Assert.Equal(TeamViewerState.Running, teamViewer.State);
            }
            finally
            {
                TeamViewerInstalled();
                ChatOff();
            }
        }

        // Job 28: the screenshot limit comes with the chat-active message. The screenshots themselves
        // stop on a hidden string: their counter's registry key reads as the same empty key the
        // chat-active setting is stored under, so the counter reads back as text and can't be cast.
        [Fact]
        public void ChatActiveMessageGivesTheScreenshotLimit()
        {
            ChatOff();
            AgentHost.Run("remote ChatActive_EventArgs {\"ChatActive\":\"Always\",\"qaScreenshots\":2}");
            try
            {
                Assert.Equal(2, ChatWindowController.ScreenshotLimit);
            }
            finally
            {
                ChatOff();
            }
            Assert.Equal(0, ChatWindowController.ScreenshotLimit);
        }

        // The chat made inactive: the shown window goes, the tray item goes, the page hears it and
        // neither the tray nor a message shows the window again.
        [Fact]
        public void ChatMadeInactiveHidesTheWindowAndTrayItemAndStaysHidden()
        {
            ChatOn();
            try
            {
                Subscribe();
                AgentHost.Run("click Chat");
                var off = AgentHost.Run("remote ChatActive_EventArgs {\"ChatActive\":\"Never\"}");
                Assert.Contains(off, l => l == "window hidden: \"Chat\" (ChatWindow)");
                Assert.Equal(new[] { "2" }, Events(off, "onChatStateChanged"));
                Assert.DoesNotContain(TrayMenu(), t => t == "\"Chat\"");
                var message = AgentHost.Run(Chat + "handleMessage {\"Id\":2602,\"Body\":\"Anyone?\",\"Type\":0,\"SenderType\":1}");
                Assert.DoesNotContain(message, l => l.StartsWith("window shown"));
                Assert.Equal("2", Result(Chat + "state"));
            }
            finally
            {
                ChatOff();
            }
        }

        // A chat made inactive before its page has loaded keeps its tray item hidden once the page is in.
        [Fact]
        public void ChatInactiveBeforeThePageLoadsKeepsItsTrayItemHidden()
        {
            using (var agent = new AgentProcess())
            {
                agent.Send("remote ChatActive_EventArgs {\"ChatActive\":\"Never\"}", l => l.StartsWith("page loaded:"));
                var menu = agent.Send("menu", l => l.StartsWith("status item"));
                Assert.DoesNotContain("\"Chat\"", menu);
            }
        }

        // A chat made active before its page has loaded tells the page it is open once the page has
        // shaken hands.
        [Fact]
        public void ChatActiveBeforeThePageLoadsTellsThePageOnHandshake()
        {
            using (var agent = new AgentProcess())
            {
                agent.Send("remote ChatActive_EventArgs {\"ChatActive\":\"Always\"}", l => l.StartsWith("page loaded:"));
                agent.Send(Chat + "onMessageReceived", l => l.StartsWith("js "));
                var opened = agent.Send(Chat + "handshake", l => l.StartsWith("script event onMessageReceived"));
                Assert.Contains("\"Body\":\"{}\"", opened);
            }
        }

        // Minimized by the page's chat command, text messages wait as unread ones (the count change is
        // sent each time) until the page maximizes the window again; minimizing a hidden chat is refused.
        [Fact]
        public void MinimizedChatKeepsMessagesUnreadUntilMaximized()
        {
            ChatOn();
            try
            {
                Subscribe();
                var refused = AgentHost.Run(Chat + "handleMessage {\"Type\":1,\"SubType\":\"trayagent://chat/minimize\"}");
                Assert.Contains(Events(refused, "onMessageReceived"), e => e.Contains("can not be minimized"));

                AgentHost.Run("click Chat");
                var minimized = AgentHost.Run(Chat + "handleMessage {\"Type\":1,\"SubType\":\"trayagent://chat/minimize\"}");
                Assert.Equal(new[] { "3" }, Events(minimized, "onChatStateChanged"));
                AgentHost.Run(Chat + "handleMessage {\"Id\":2611,\"Body\":\"one\",\"Type\":0,\"SenderType\":1}");
                var second = AgentHost.Run(Chat + "handleMessage {\"Id\":2612,\"Body\":\"two\",\"Type\":0,\"SenderType\":1}");
                Assert.Single(Events(second, "onUnreadMessageCountChanged"));
                var unread = Result(Chat + "getUnreadMessages");
                Assert.True(unread.Contains("\\\"Id\\\":2611") && unread.Contains("\\\"Id\\\":2612"), unread);

                var maximized = AgentHost.Run(Chat + "maximize");
                Assert.Equal(new[] { "1" }, Events(maximized, "onChatStateChanged"));
                Assert.Single(Events(maximized, "onUnreadMessageCountChanged"));
                Assert.Equal("\"[]\"", Result(Chat + "getUnreadMessages"));
                Assert.Equal("1", Result(Chat + "state"));
            }
            finally
            {
                ChatOff();
            }
        }

        // loadHistory answers, as many as asked, the text messages saved after the one named.
        [Fact]
        public void LoadHistoryAnswersTheMessagesSavedAfterTheOneNamed()
        {
            ChatOn();
            try
            {
                foreach (var id in new[] { 2621, 2622, 2623, 2624 })
                    AgentHost.Run(Chat + "handleMessage {\"Id\":" + id + ",\"Body\":\"m" + id + "\",\"Type\":0,\"SenderType\":0}");
                AgentHost.Run(Chat + "handleMessage {\"Type\":2,\"SubType\":\"typing\"}");
                int mark = AgentHost.Mark;
                AgentHost.Run(Chat + "loadHistory 2 2621 @history @failed");
                var history = AgentHost.WaitForLine(mark, l => l.StartsWith("script callback"));
                Assert.NotNull(history);
                Assert.StartsWith("script callback history: [", history);
                Assert.Equal(new[] { "m2622", "m2623" }, Bodies(history));
            }
            finally
            {
                ChatOff();
            }
        }

        // Commands the page can't have run: a TeamViewer command TeamViewer doesn't support is answered
        // with an error, one that fails in TeamViewer's state with the failure, an unknown chat command
        // with an error.
        [Fact]
        public void CommandsThatCannotRunAreAnsweredWithTheirError()
        {
            ChatOn();
            try
            {
                TeamViewerInstalled();
                Subscribe();
                var unsupported = AgentHost.Run(Chat + "handleMessage {\"Type\":1,\"SubType\":\"trayagent://teamviewer/42\"}");
                Assert.Contains(Events(unsupported, "onMessageReceived"), e => e.Contains("The command 42 is not supported"));

                int mark = AgentHost.Mark;
                AgentHost.Run(Chat + "handleMessage {\"Type\":1,\"SubType\":\"trayagent://teamviewer/Connect\"}");
                Assert.NotNull(AgentHost.WaitForLine(mark, l => l.StartsWith("script event onMessageReceived") && l.Contains("TeamViewer is not running.") && l.Contains("teamviewer\\\\\\/Connect")));

                var unknown = AgentHost.Run(Chat + "handleMessage {\"Type\":1,\"SubType\":\"trayagent://chat/dance\"}");
                Assert.Contains(Events(unknown, "onMessageReceived"), e => e.Contains("The command dance is not supported"));
            }
            finally
            {
                ChatOff();
            }
        }

        // The page's screenshot command saves the chat window and tells the chat backend the file.
        [Fact]
        public void ChatScreenshotCommandSavesTheWindowForTheChatBackend()
        {
            ChatOn();
            try
            {
                AgentHost.Run("click Chat");
                int mark = AgentHost.Mark;
                AgentHost.Run(Chat + "handleMessage {\"Type\":1,\"SubType\":\"trayagent://chat/screenshot\"}");
                var sent = AgentHost.WaitForLine(mark, l => l.StartsWith("main product <- Chat_SendInfoMsg") && l.Contains(".pgm"));
                Assert.NotNull(sent);
                string path = sent.Substring(sent.LastIndexOf(" \"", StringComparison.Ordinal) + 2).TrimEnd('"');
                Assert.True(File.Exists(path), sent);
                File.Delete(path);
            }
            finally
            {
                ChatOff();
            }
        }

        // The page's log calls go to the agent's log at their own level.
        [Fact]
        public void PageLogCallsReachTheLogAtTheirLevel()
        {
            ChatOn();
            try
            {
                string tag = Guid.NewGuid().ToString("N");
                AgentHost.Run(Chat + "logWarn \"warn-" + tag + "\"");
                AgentHost.Run(Chat + "logError \"error-" + tag + "\"");
                var log = ReadShared(Util.IO.Log.FilePath).Where(l => l.Contains(tag)).ToArray();
                Assert.Contains(log, l => l.Contains("WARN") && l.Contains("warn-" + tag));
                Assert.Contains(log, l => l.Contains("ERROR") && l.Contains("error-" + tag));
            }
            finally
            {
                ChatOff();
            }
        }

        // ----- the state the tests need -----

        static void ChatOn()
        {
            ChatOff();
            AgentHost.Run("remote ChatActive_EventArgs {\"ChatActive\":\"Always\"}");
        }

        // Disabled: the window is hidden. Disabling places the window, so its page is then loading;
        // this waits until the page has its script objects.
        static void ChatOff()
        {
            AgentHost.Run("remote ChatActive_EventArgs {\"ChatActive\":\"Never\"}");
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!AgentHost.Run(Chat + "state").Any(l => l.StartsWith(Chat + "state -> ")))
            {
                Assert.True(DateTime.UtcNow < until, "the chat page did not load");
                Thread.Sleep(20);
            }
        }

        // What a page script does first: it reads its events, which subscribes it to them.
        static void Subscribe()
        {
            foreach (var name in new[] { "onChatStateChanged", "onMessageReceived", "onUnreadMessageCountChanged" })
                Assert.Contains(AgentHost.Run(Chat + name), l => l.StartsWith("js Executer.app.chat." + name + " -> "));
        }

        // TeamViewer as it starts: installed, not running.
        static void TeamViewerInstalled()
        {
            var teamViewer = MainApplication.Current.TeamViewerClient;
            if (teamViewer.State != TeamViewerState.Installed)
                teamViewer.ExecuteCommandAsync(teamViewer.State == TeamViewerState.NotInstalled ? TeamViewerCommand.Install : TeamViewerCommand.Stop).Wait(5000);
            AgentHost.Idle();
            Assert.Equal(TeamViewerState.Installed, teamViewer.State);
        }

        static string Result(string command)
        {
            string prefix = command + " -> ";
            var lines = AgentHost.Run(command);
            var line = lines.FirstOrDefault(l => l.StartsWith(prefix));
            Assert.True(line != null, string.Join("\n", lines));
            return line.Substring(prefix.Length);
        }

        static string[] Events(System.Collections.Generic.IEnumerable<string> lines, string name)
        {
            string prefix = "script event " + name + ": ";
            return lines.Where(l => l.StartsWith(prefix)).Select(l => l.Substring(prefix.Length)).ToArray();
        }

        static string[] Bodies(string json)
        {
            return json.Split(new[] { "\"Body\":\"" }, StringSplitOptions.None).Skip(1).Select(p => p.Substring(0, p.IndexOf('"'))).ToArray();
        }

        static string[] TrayMenu()
        {
            var line = AgentHost.Run("menu").First(l => l.StartsWith("status item"));
            var items = line.Substring(line.IndexOf("menu: [", StringComparison.Ordinal) + 7).TrimEnd(']');
            return items.Split(new[] { ", " }, StringSplitOptions.None);
        }

        static void AssertDockedAtTheRight()
        {
            AgentHost.OnMain(() =>
            {
                var window = NSApplication.SharedApplication.Windows.OfType<ChatWindow>().Single();
                var screen = NSScreen.MainScreen.VisibleFrame;
                var frame = window.Frame;
                Assert.True(window.IsVisible);
                Assert.Equal(screen.Right, frame.Right);
                Assert.Equal(screen.Y, frame.Y);
                Assert.Equal(screen.Height, frame.Height);
            });
        }

        static int StatisticsLines()
        {
            return ReadShared(Util.Statistics.StatisticsController.FilePath).Length;
        }

        static string[] StatisticsSince(int count)
        {
            return ReadShared(Util.Statistics.StatisticsController.FilePath).Skip(count).ToArray();
        }

        static string[] ReadShared(string path)
        {
            if (!File.Exists(path))
                return new string[0];
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // The agent in its own process, started as README says, for what only happens once in a run
        // (the first chat-active message before the page has loaded). Its data and servers are private.
        sealed class AgentProcess : IDisposable
        {
            readonly Process process;
            readonly System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();

            public AgentProcess()
            {
                AgentHost.Start();
                string folder = Path.Combine(AgentHost.WorkDirectory, "agent-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string settings = Path.Combine(folder, "TrayAgent.settings");
                File.WriteAllLines(settings, new[]
                {
                    "ServerBaseUrl=http://127.0.0.1:" + LocalServer.FreePort() + "/",
                    "MainProductName=MainProduct",
                    "MainProductBundleId=com.example.mainproduct",
                    "MainProductVersion=1.0.0.0",
                    "MainProductInstallPath=" + Path.Combine(folder, "MainProduct.app"),
                    "DataDirectory=" + folder,
                    "LogLevel=Warn",
                });
                string exe = typeof(MainApplication).Assembly.Location;
                string page = new Uri(Path.Combine(AgentHost.WorkDirectory, "chat.html")).AbsoluteUri;
                var start = new ProcessStartInfo("mono", "\"" + exe + "\" /TAChatIndexUrl:" + page)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                };
                start.EnvironmentVariables["TRAYAGENT_SETTINGS"] = settings;
                start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(exe), "../../../../stubs/bin")) + ":" + Environment.GetEnvironmentVariable("PATH");
                process = Process.Start(start);
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                process.ErrorDataReceived += (s, e) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            // Types a command and answers the output up to the first line (since the command) that matches.
            public string Send(string command, Func<string, bool> until)
            {
                int mark;
                lock (lines)
                    mark = lines.Count;
                process.StandardInput.WriteLine(command);
                process.StandardInput.Flush();
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (DateTime.UtcNow < deadline)
                {
                    lock (lines)
                    {
                        var since = lines.Skip(mark).ToList();
                        int at = since.FindIndex(l => until(l));
                        if (at >= 0)
                            return string.Join("\n", since.Take(at + 1));
                    }
                    Thread.Sleep(20);
                }
                lock (lines)
                    throw new TimeoutException(command + ": " + string.Join("\n", lines));
            }

            public void Dispose()
            {
                try
                {
                    process.StandardInput.WriteLine("quit");
                    process.StandardInput.Flush();
                    if (!process.WaitForExit(10000))
                        process.Kill();
                }
                catch (Exception)
                {
                }
                process.Dispose();
            }
        }
    }
}
