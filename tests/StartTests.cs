/*
 * Two start-up checks: one asks the running agent for its tray menu and checks the application
 * delegate and the menu items, the other runs the agent's own assembly under mono with /crashsim
 * as a child process and expects exit code 2 with no message sent to the main product.
 */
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
            // The menu text is matched as two fragments, so any items between "Feedback" and
            // "Debug Notifications" are left unchecked.
            Assert.Contains(lines, l => l.Contains("menu: [\"Open\", \"Feedback\"") && l.Contains("\"Debug Notifications\", \"Uninstall\"]"));
        }

        [Fact]
        public void CrashSimulationEndsWithExitCodeTwoAndNoApplication()
        {
            AgentHost.Start(); // its private settings file is handed on to the child
            string exe = typeof(MainApplication).Assembly.Location;
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" /crashsim")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            using (var process = Process.Start(start))
            {
                // Both pipes are read asynchronously before waiting, so a child that fills a pipe
                // buffer cannot stall its own exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var log = process.StandardError.ReadToEndAsync();
                bool exited = process.WaitForExit(30000);
                if (!exited)
                    process.Kill();
                // The child's standard error becomes the failure message.
                Assert.True(exited && process.ExitCode == 2, log.Result);
                // An application object would have greeted the main product (SendABSettings).
                Assert.DoesNotContain("main product <-", output.Result);
            }
        }
    }
}
