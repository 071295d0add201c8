using GSClient;

using Util;
using Util.IO;
using Util.Scripting.JavaScript;
using Util.Statistics;

using TrayAgent.Notifications;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace Notifications
{
    sealed class NotificationsStressTest
    {
        private readonly NotificationPolicy _policy;

        public NotificationsStressTest(NotificationPolicy policy)
        {
            // The name reported on failure is "appConfig".
            _policy = Check.ArgumentNotNull(policy, "appConfig");
        }

        /// <summary>
        /// The debug window's memory test, run the given number of iterations: fetches the
        /// notification sources from the configuration file, builds their channels with the given
        /// policy and a card for each, then disposes the cards. Each round's time is logged; memory
        /// is watched from outside.
        /// </summary>
        public void Run(int iterations)
        {
            var factory = new NotificationFactory(MonitorBase.Empty, AppEventReceiver.Instance, _policy,
                new NotificationActionHandler(),
                new MessageStorage<BellaRio.AppEvents.AppEvent>(StringPool.ReadPooledString(25637)));
            var path = NotifDebugWindowController.NotificationFilesPath.TrimEnd('/') + "/" + AppConfig.ConfigFileName;
            var specs = new IssuesSummaryCondition();
            var total = Stopwatch.StartNew();
            int failed = 0;

            for (int i = 1; i <= iterations; i++)
            {
                var round = Stopwatch.StartNew();
                try
                {
                    // Fetch the latest sources
                    var loader = new NotificationConfigLoader(factory, path);
                    var channels = new List<ExtraInfo>();
                    foreach (var notifInfo in loader.NotificationList)
                        channels.Add(factory.BuildNotification(notifInfo, specs));

                    // Reset the controls and dispose them; views belong to the main thread
                    NSApplication.SharedApplication.InvokeOnMainThread(new NSAction(() =>
                    {
                        foreach (var channel in channels)
                        {
                            using (var ct = new NotificationItemViewController(channel))
                            {
                                ct.LoadView();
                                ct.ItemView.Dispose();
                            }
                        }
                    }));

                    Log.Info(string.Format("Stress test {0}/{1}: {2} notifications in {3} ms",
                        i, iterations, channels.Count, round.ElapsedMilliseconds));
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.Error(string.Format("Stress test {0}/{1} failed after {2} ms: {3}",
                        i, iterations, round.ElapsedMilliseconds, ex.Message));
                }
            }

            Log.Info(string.Format("Stress test done: {0} rounds, {1} failed, {2} ms",
                iterations, failed, total.ElapsedMilliseconds));
        }
    }
}
