/*
 * Starts the agent in-process on a background thread and turns everything it writes to the console
 * into numbered lines, so tests can type commands and read back only what was printed after a
 * given mark. Start runs its setup once, under a lock, and every other entry point either calls it
 * first or assumes it has run. The recorder's line list is the only state the test and agent
 * threads share; a mark is simply its count before a command. Idle waits for the main loop to
 * settle, so a command's output is complete before it is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.Host;
using Notifications;
using Util;
using Util.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrayAgent.Tests
{
    // Starts the agent once per test run as Main does (MainApplication.Main on its own main-loop thread,
    // through the stand-ins), with a settings file whose data folder and servers are private to the run,
    // and records what the console prints.
    public static class AgentHost
    {
        /// <summary>
        /// Serializes Start, so concurrent callers start only one agent.
        /// </summary>
        static readonly object gate = new object();
        static readonly Recorder recorder = new Recorder();
        /// <summary>
        /// Set before any setup step, so a second call returns at once even if the first one threw
        /// partway.
        /// </summary>
        static bool started;

        public static string DataDirectory { get; private set; }
        public static string WorkDirectory { get; private set; }
        public static int ServerPort { get; private set; }

        public static void Start()
        {
            lock (gate)
            {
                if (started)
                    return;
                started = true;
                // The random suffix keeps each run's folder apart from other runs.
                WorkDirectory = Path.Combine(Path.GetTempPath(), "trayagent-tests-" + Guid.NewGuid().ToString("N"));
                DataDirectory = Path.Combine(WorkDirectory, "data");
                Directory.CreateDirectory(DataDirectory);
                ServerPort = LocalServer.FreePort();
                string settings = Path.Combine(WorkDirectory, "TrayAgent.settings");
                File.WriteAllLines(settings, new[]
                {
                    "ServerBaseUrl=http://127.0.0.1:" + ServerPort + "/",
                    "MainProductName=MainProduct",
                    "MainProductBundleId=com.example.mainproduct",
                    "MainProductVersion=1.0.0.0",
                    "MainProductChangeSet=1000",
                    "MainProductInstallPath=" + Path.Combine(WorkDirectory, "MainProduct.app"),
                    "ForceUpdateDirectory=" + Path.Combine(WorkDirectory, "ForceUpdate"),
                    "DataDirectory=" + DataDirectory,
                    "LogLevel=Warn",
                });
                // The variable names this settings file, and the reload makes the host read it
                // rather than any settings loaded before.
                Environment.SetEnvironmentVariable(HostSettings.EnvironmentVariable, settings);
                HostSettings.Reload();
                // The chat page is written into the run folder here and handed over as a file URI
                // on the command line.
                ExternalFieldManager.CommandLine = new[] { "/TAChatIndexUrl:" + new Uri(Page("chat.html", ChatPage)).AbsoluteUri };
                // Redirected before Main starts, so the agent's first printed lines are already
                // recorded.
                System.Console.SetOut(recorder);

                // Main is non-public and static, so it is found by reflection and invoked with
                // empty arguments.
                var main = typeof(MainApplication).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                var thread = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
                // A background thread does not keep the test process alive if the unload handler's
                // join times out.
                thread.IsBackground = true;
                thread.Name = "main loop";
                thread.Start();
                // The run's domain is unloaded at the end: the agent quits first, as it does on `quit`.
                AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
                {
                    NSApplication.SharedApplication.Terminate(null);
                    thread.Join(5000);
                };
                var until = DateTime.UtcNow.AddSeconds(30);
                // Polls every 20 ms for up to 30 seconds, until the run loop is running and the
                // shared application's delegate is the agent's AppDelegate.
                while (!(NSRunLoopHost.IsRunning && NSApplication.SharedApplication?.Delegate is AppDelegate))
                {
                    Assert.True(DateTime.UtcNow < until, "the agent did not start");
                    Thread.Sleep(20);
                }
                Idle();
            }
        }

        // Runs a console command as a user would type it and answers the lines printed meanwhile.
        public static string[] Run(string command)
        {
            Start();
            // Taken before the command runs, so the answer holds only lines printed from then on,
            // including any from other work on the loop.
            int mark = recorder.Count;
            HostConsole.Execute(command);
            Idle();
            return recorder.Since(mark);
        }

        // Runs an action on the main loop, then waits until the loop is idle.
        public static void OnMain(Action action)
        {
            Start();
            NSRunLoopHost.Invoke(action);
            Idle();
        }

        /// <summary>
        /// Count of complete lines so far, for later use with Since or WaitForLine.
        /// </summary>
        public static int Mark
        {
            get { return recorder.Count; }
        }

        public static string[] Since(int mark)
        {
            return recorder.Since(mark);
        }

        // Waits until the loop is idle and, within the timeout, until a printed line since the mark matches.
        public static string WaitForLine(int mark, Func<string, bool> match, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                Idle();
                // The answer is null when no line matches before the deadline, which callers check
                // with Assert.NotNull.
                var line = recorder.Since(mark).FirstOrDefault(match);
                if (line != null || DateTime.UtcNow > until)
                    return line;
                Thread.Sleep(20);
            }
        }

        public static void Idle()
        {
            NSRunLoopHost.WaitForIdle(10000);
        }

        // Writes a page into the run's folder and answers its path.
        public static string Page(string name, string html)
        {
            string path = Path.Combine(WorkDirectory, name);
            File.WriteAllText(path, html);
            return path;
        }

        public const string ChatPage = "<html><head><title>Chat</title></head><body><p id=\"hello\">Support chat</p></body></html>";

        /// <summary>
        /// A line is stored only when '\n' arrives; a trailing '\r' is removed, so "a\r\nb" yields
        /// the line "a" while "b" waits unfinished.
        /// </summary>
        sealed class Recorder : TextWriter
        {
            readonly List<string> lines = new List<string>();
            readonly StringBuilder current = new StringBuilder();

            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }

            public int Count
            {
                // Locked because the agent's threads write while the test thread reads.
                get { lock (lines) return lines.Count; }
            }

            public string[] Since(int mark)
            {
                // A mark at or past the current count yields an empty array.
                lock (lines)
                    return lines.Skip(mark).ToArray();
            }

            /// <summary>
            /// TextWriter's other Write overloads pass each character down to this one, so every
            /// printed character comes through here.
            /// </summary>
            public override void Write(char value)
            {
                lock (lines)
                {
                    if (value == '\n')
                    {
                        lines.Add(current.ToString().TrimEnd('\r'));
                        current.Clear();
                    }
                    else
                        current.Append(value);
                }
            }
        }
    }
}
