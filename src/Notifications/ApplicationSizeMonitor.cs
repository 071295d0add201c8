/*
 * Watches the ~/Applications folder and turns its file-system events into two notifications: a
 * coalesced list of newly seen application names, raised through OnPathsChanged, and a new folder
 * size, raised through OnSizeChanged. The watcher handlers either rescan the name list through
 * applicationsThrottle or, for renames, collect .app paths straight into pendingApplications.
 * PostUpdateApplications then arms a one-shot timer whose callback, SingleNotification, drains
 * that list. Every handler also restarts a separate one-shot size timer, so the size scan runs
 * only after events have been quiet for SizeUpdateTimeMs. syncRoot guards the name array, the
 * pending list and the first-notify time, which watcher, throttle and timer callbacks all touch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Mono.Unix;

using Util;
using Util.ApplicationManagement;
using Util.Diagnostics;
using Util.IO;

namespace Notifications
{
    internal sealed class ApplicationSizeMonitor : MonitorBase
    {
        /// <summary>
        /// UpdateIntervalMin is the lowest accepted updateTimeMs. MaxSizeUpdateTimeMs is both the
        /// lowest accepted sizeUpdateTimeMs and the interval passed to the size ThrottledAction.
        /// </summary>
        private const int UpdateIntervalMin = 100;
        private const int DefaultMaxUpdateTimeMs = 1000;
        private const int MaxSizeUpdateTimeMs = 1000;
        private const int DuplicateUpdateTimeMs = 1;
        
        private readonly ActionThrottle applicationsThrottle;
        private readonly ThrottledAction sizeCalculation;
        private readonly Timer ApplicationSizeTimer;
        private readonly Timer CoalescedEventTimer;
        /// <summary>
        /// Start of the current coalescing window. It is null between windows, set by
        /// PostUpdateApplications and cleared by SingleNotification.
        /// </summary>
        private DateTime? UpdateFirstNotifyTime;
        private int UpdateTimeMs;
        private int MaxUpdateTimeMs;
        private int SizeUpdateTimeMs;
        private readonly Version SystemVersion;
        private readonly FSWatcher Watcher;
        
        /// <summary>
        /// Read when the watcher is built and decides whether events below the top level of the
        /// folder are reported.
        /// </summary>
        [ExternalField("IsMonitorTrashSubDirectories")]
        private static bool IncludeTrashSubDirectories = true;
        
        private long directorySize;
        /// <summary>
        /// Always replaced as a whole under syncRoot and never changed in place, so an array
        /// already returned by InstalledApplicationNames stays stable.
        /// </summary>
        private string[] applications = EmptyArray<string>.Value;
        private readonly List<string> pendingApplications = new List<string>();
        private readonly object syncRoot = new object();
        
        public
        ApplicationSizeMonitor(int updateTimeMs, int maxUpdateTimeMs, int sizeUpdateTimeMs)
        {
            // Requires 100 <= updateTimeMs <= maxUpdateTimeMs and sizeUpdateTimeMs >= 1000. For
            // example, (500, 2000, 3000) passes, while (50, 2000, 3000) fails the first check.
            Check.ArgumentInRange(updateTimeMs, "updateTimeMs", UpdateIntervalMin, maxUpdateTimeMs);
            Check.ArgumentInRange(maxUpdateTimeMs, "maxUpdateTimeMs", updateTimeMs, int.MaxValue);
            Check.ArgumentInRange(sizeUpdateTimeMs, "sizeUpdateTimeMs", MaxSizeUpdateTimeMs, int.MaxValue);
            
            UpdateTimeMs = updateTimeMs;
            MaxUpdateTimeMs = maxUpdateTimeMs;
            SizeUpdateTimeMs = sizeUpdateTimeMs;
            
            SystemVersion = PlatformInfo.SystemVersion;
            
            sizeCalculation = new ThrottledAction(CalculateApplicationsSize, MaxSizeUpdateTimeMs, 10, 60);
            applicationsThrottle = new ActionThrottle(DefaultMaxUpdateTimeMs, 10, 20);
            // Both timers start unarmed; the handlers and PostUpdateApplications later arm them as
            // one-shot timers.
            CoalescedEventTimer = new Timer(SingleNotification);
            ApplicationSizeTimer = new Timer(AsyncCalculateSize);
            
            // The watcher is built last, so its first event finds the throttles and timers.
            var applicationsPath = Extensions.ExpandTildeInPath("~/Applications/");
            Watcher = new FSWatcherBuilder(new[] { applicationsPath })
            {
                IncludeSubdirectories = IncludeTrashSubDirectories,
                Flags = FSWatcherCreationOptions.FileEvents | FSWatcherCreationOptions.WatchRoot
            }.Build();
            Watcher.Renamed += OnApplicationFoldersRenamed;
            Watcher.Created += OnApplicationFoldersCreated;
            Watcher.Removed += OnApplicationFoldersRemoved;
            Watcher.Changed += OnApplicationFoldersChanged;
            // The first scan runs with fullRefresh false, so it fills the name list without
            // treating applications present at startup as added.
            UpdateApplications(fullRefresh: false);
        }
        
        public override long DirectorySize
        {
            get { return directorySize; }
        }
        
        public override IReadOnlyList<string> InstalledApplicationNames
        {
            get { return applications; }
        }
        
        protected override void
        Dispose(bool calledExplicitly)
        {
            base.Dispose(calledExplicitly);
            
            if (calledExplicitly)
            {
                if (Watcher != null)
                    Watcher.Dispose();
                
                if (CoalescedEventTimer != null)
                    CoalescedEventTimer.Dispose();
                
                if (ApplicationSizeTimer != null)
                    ApplicationSizeTimer.Dispose();
            }
        }
        
        private void
        OnApplicationFoldersRenamed(object sender, FSWatcherEventArgs eventArgs)
        {
            // Coalesced events, or systems older than 10.7, fall back to a full rescan. Otherwise
            // the event's own paths are used, and a notification is posted only when at least one
            // new .app path was collected.
            if (eventArgs.AreEventsCoalesced || SystemVersion.IsLess(new Version(10, 7)))
                UpdateApplications(fullRefresh: true);
            else if (AggregatePathNames(eventArgs.Paths))
                PostUpdateApplications();
            
            ResetSizeTimer();
        }
    
        private void
        OnApplicationFoldersCreated(object sender, FSWatcherEventArgs eventArgs)
        {
            UpdateApplications(fullRefresh: true);
            ResetSizeTimer();
        }
    
        private void
        OnApplicationFoldersRemoved(object sender, FSWatcherEventArgs eventArgs)
        {
            // Removal only prunes cached entries for which Directory.Exists is now false; removed
            // names never enter pendingApplications.
            lock (syncRoot)
                applications = applications.Where(Directory.Exists).ToArray();
            
            ResetSizeTimer();
        }
    
        private void
        OnApplicationFoldersChanged(object sender, FSWatcherEventArgs eventArgs)
        {
            UpdateApplications(fullRefresh: true);
            ResetSizeTimer();
        }
        
        private void
        UpdateApplications(bool fullRefresh)
        {
            // The scan runs inside the action scheduled on applicationsThrottle. The set
            // difference against the previous array decides which names count as added: old {A, B}
            // and new {A, B, C} give added {C}.
            var action = new Action(() =>
            {
                var stopwatch = Stopwatch.StartNew();
                
                var path = Extensions.ExpandTildeInPath("~/Applications/");
                var installedNames = ApplicationManager.GetInstalledApplicationNamesFast(path, 1);
                
                string[] addedApps;
                lock (syncRoot)
                {
                    addedApps = installedNames.Except(applications).ToArray();
                    applications = installedNames;
                }
                
                var milliseconds = stopwatch.ElapsedMilliseconds;
                stopwatch.Stop();
                
                var addedCount = addedApps.Length;
                Log.Trace("[Apps] Updated from file system; applications={0}, time_ms={1}", addedCount, milliseconds);
                
                // Startup scans, and rescans that find nothing new, stop here without touching the
                // pending list.
                if (!fullRefresh || addedCount <= 0)
                    return;
                
                lock (syncRoot)
                    pendingApplications.AddRange(addedApps);
                
                PostUpdateApplications();
            });
            
            applicationsThrottle.Schedule(action);
        }
        
        /// <summary>
        /// Adds the distinct, existing .app paths (matched by an ordinal, case-sensitive check)
        /// that are not already pending, and returns true only if something was added. Any
        /// exception is logged and reported as nothing added.
        /// </summary>
        private bool
        AggregatePathNames(IEnumerable<string> paths)
        {
            var anyAdded = false;
            
            try
            {
                var added = paths.Where(x => Path.GetExtension(x).Equals(".app", StringComparison.Ordinal));
                var distinct = added.Where(Directory.Exists).Distinct();
                lock (syncRoot)
                {
                    var newApplications = distinct.Except(pendingApplications).ToArray();
                    if (newApplications.Length > 0)
                    {
                        anyAdded = true;
                        pendingApplications.AddRange(newApplications);
                    }
                }
            }
            catch (Exception x)
            {
                Log.Warn("Thrown exception while coalescing path names", x);
            }
            
            return anyAdded;
        }
        
        /// <summary>
        /// Each call moves the coalescing deadline back by up to UpdateTimeMs, but never past
        /// MaxUpdateTimeMs after the first call of the window.
        /// </summary>
        private void
        PostUpdateApplications()
        {
            var now = DateTime.Now;
            
            DateTime from;
            lock (syncRoot)
            {
                if (!UpdateFirstNotifyTime.HasValue)
                    UpdateFirstNotifyTime = now;
                
                from = UpdateFirstNotifyTime.Value;
            }
            
            var elapsedMilliseconds = (int)(now - from).TotalMilliseconds;
            // With UpdateTimeMs 500 and MaxUpdateTimeMs 2000, a first call gives min(500, 2000) =
            // 500. A call 1800 ms into the window gives min(500, 200) = 200, so the timer still
            // fires at 2000 ms. Past 2000 ms, Math.Max clamps the delay to 0.
            var dueTimeMs = Math.Min(UpdateTimeMs, Math.Max(0, MaxUpdateTimeMs - elapsedMilliseconds));
            CoalescedEventTimer.Change(TimeSpan.FromMilliseconds(dueTimeMs), Timeout.InfiniteTimeSpan);
        }
    
        /// <summary>
        /// Under the lock, closes the window and takes the pending names; PathsChanged is raised
        /// after the lock is released, so handlers do not run while syncRoot is held.
        /// </summary>
        private void
        SingleNotification(object _)
        {
            string[] updatedApplications;
            lock (syncRoot)
            {
                UpdateFirstNotifyTime = null;
                
                updatedApplications = pendingApplications.ToArray();
                pendingApplications.Clear();
            }
            
            if (updatedApplications.Length > 0)
            {
                Log.Info("Updated applications, {0}, update required", string.Join(", ", updatedApplications));
                OnPathsChanged(updatedApplications);
            }
            else
                Log.Debug("App names was already up-to-date");
        }
        
        private void
        ResetSizeTimer()
        {
            // Restarting the one-shot timer on every event delays the size scan until
            // SizeUpdateTimeMs after the last event.
            ApplicationSizeTimer.Change(TimeSpan.FromMilliseconds(SizeUpdateTimeMs), Timeout.InfiniteTimeSpan);
        }
        
        private void
        AsyncCalculateSize(object _)
        {
            sizeCalculation.Schedule();
        }
        
        /// <summary>
        /// A negative result means the folder could not be read, so the scan is scheduled again. An
        /// unchanged size raises nothing, and any exception is logged and dropped.
        /// </summary>
        private void
        CalculateApplicationsSize()
        {
            try
            {
                var applicationsPath = Extensions.ExpandTildeInPath("~/Applications/");
                
                var stopwatch = Stopwatch.StartNew();
                var applicationSize = CalculateSizeRecursive(applicationsPath, CancellationToken.None);
                var milliseconds = stopwatch.ElapsedMilliseconds;
                stopwatch.Stop();
                
                if (applicationSize < 0L)
                {
                    sizeCalculation.Schedule();
                    return;
                }
                
                Log.Debug("Size updated; size={0}, time_ms={1}", applicationSize, milliseconds);
                
                // Because of the earlier return, the -1 failure value never reaches
                // SizeChangedEventArgs, which rejects negative sizes.
                if (applicationSize == directorySize)
                    return;
                
                directorySize = applicationSize;
                OnSizeChanged(applicationSize);
            }
            catch (Exception exception)
            {
                Log.Error("Calculating applications size failed!", exception);
            }
        }
        
        /// <summary>
        /// Returns SizeOnDisk from the directory's content info, or -1 as a failure marker when
        /// that info cannot be read.
        /// </summary>
        private static long
        CalculateSizeRecursive(string directoryPath, CancellationToken cancellationToken)
        {
            var info = new UnixDirectoryInfo(directoryPath);
            UnixDirectoryContentInfo contentInfo;
            if (!info.TryGetContentInfo(out contentInfo, cancellationToken))
            {
                Log.Warn("Unable to read '~/Applications' directory info; calculating size has been aborted");
                return -1L;
            }
            
            return contentInfo.SizeOnDisk;
        }
    }
}
