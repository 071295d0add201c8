using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TrayAgent.Tests
{
    // The tray menu's items that talk to the main product (jobs 4, 5, 8), clicked as a user clicks them.
    // The Chat item (job 6) is ChatTests' first test; Debug Notifications (job 7) stops on a hidden
    // string (the id of the debug window's summary condition), see the report.
    public class TrayMenuTests
    {
        const string ToProduct = "main product <- ";

        // Job 4: a stopped main product is launched; a running one is asked to show itself instead of
        // being started a second time.
        [Fact]
        public void OpenLaunchesTheStoppedMainProductAndAsksTheRunningOneToShow()
        {
            var stopped = ProductLines(AgentHost.Run("click Open"));
            Assert.Equal(new[] { "LaunchApplication \"MainProduct\" \"X-PC\"" }, stopped);

            var product = RunningMainProduct();
            try
            {
                var running = ProductLines(AgentHost.Run("click Open"));
                Assert.Single(running);
                Assert.StartsWith("SendRemoteMessage ", running[0]);
            }
            finally
            {
                product.Kill();
                product.WaitForExit(5000);
            }
        }

        // Job 5.
        [Fact]
        public void FeedbackOpensTheSupportWizardOfTheMainProduct()
        {
            var lines = ProductLines(AgentHost.Run("click Feedback"));

            Assert.Equal(new[] { "ShowSupportWizard Help \"MainProduct\"" }, lines);
        }

        // Job 8: the product is brought up from the tray's launch source, then asked for the
        // uninstaller plugin, in this order.
        [Fact]
        public void UninstallAsksTheMainProductForItsUninstaller()
        {
            var lines = ProductLines(AgentHost.Run("click Uninstall"));

            Assert.Equal(2, lines.Length);
            Assert.All(lines, l => Assert.StartsWith("SendRemoteMessage ", l));
            Assert.Contains("X-PC", lines[0]);
            Assert.DoesNotContain("X-PC", lines[1]);
        }

        static string[] ProductLines(string[] lines)
        {
            return lines.Where(l => l.StartsWith(ToProduct)).Select(l => l.Substring(ToProduct.Length)).ToArray();
        }

        // A process named as the main product (a copy of sleep); the caller kills it.
        static Process RunningMainProduct()
        {
            string exe = Path.Combine(AgentHost.WorkDirectory, "MainProduct");
            if (!File.Exists(exe))
                File.Copy("/bin/sleep", exe);
            var process = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            // Mono returns from Start before the child has executed the program, so wait for its name.
            string comm = "/proc/" + process.Id + "/comm";
            for (int i = 0; i < 100 && File.ReadAllText(comm).Trim() != "MainProduct"; i++)
                Thread.Sleep(20);
            return process;
        }
    }
}
