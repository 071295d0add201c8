using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MonoMac.AppKit;
using Notifications;
using Xunit;

namespace TrayAgent.Tests
{
    public class StartTests
    {
        [Fact]
        public void AgentComesUpWithItsTrayMenu()
        {
            var lines = AgentHost.Run("menu");

            Assert.IsType<AppDelegate>(NSApplication.SharedApplication.Delegate);
            Assert.Contains(lines, l => l.Contains("menu: [\"Open\", \"Feedback\"") && l.Contains("\"Debug Notifications\", \"Uninstall\"]"));
        }

        [Fact]
        public void CrashSimulationEndsWithExitCodeTwoAndNoApplication()
        {
            string exe = typeof(MainApplication).Assembly.Location;
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" /crashsim")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            start.EnvironmentVariables["TRAYAGENT_SETTINGS"] = Path.Combine(AgentHost.WorkDirectoryOrTemp(), "none.settings");
            using (var process = Process.Start(start))
            {
                string log = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                Assert.True(process.ExitCode == 2, log);
                Assert.DoesNotContain("created", log);
            }
        }
    }
}
