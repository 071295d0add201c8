/*
 * Tray-agent notification conditions, each answering IsActive from one source: a lazily built user
 * activity monitor, the main product info from MainApplication, the internet check in
 * AppStatisticsManager, free space on one drive, or a main-window state file. The window-state
 * condition keeps static state shared by all its instances. It rereads the file at most once per
 * IdleCondition.CheckIntervalSeconds and may confirm the reported window id on the main thread. A
 * condition whose lookup fails reports false rather than throwing.
 */
using Notifications;
using System;
using System.IO;
using Util;
using Util.Cyan;
using Util.Diagnostics;
using Util.IO;
using Util.Statistics;
using Util.Threading;

namespace TrayAgent.Notifications
{
    /// <summary>
    /// Notification will be sent when user is active (mouse move or keyboard input).
    /// </summary>
    internal sealed class IsUserActive : Condition
    {
        private const int c_defaultMaxUserIdleSeconds = 15 * 60; // 15 minutes
        /// <summary>
        /// Seconds; multiplied by 1000 below because the monitor takes its check period in
        /// milliseconds.
        /// </summary>
        private const int c_defaultTimerCheckPeriodSeconds = 5; 

        public IsUserActive(string id)
            : base(id)
        {
            // The monitor is built on the first IsActive call, so properties set before that call
            // take effect and later changes are ignored. Non-positive values fall back to the
            // defaults, e.g. TimerCheckPeriodSeconds 0 gives a 5000 ms period.
            _activityMonitor = new Lazy<UserActivityMonitor>(() =>
            {
                int maxUserIdle;
                if (this.MaxUserIdleTimeSeconds > 0)
                    maxUserIdle = this.MaxUserIdleTimeSeconds;
                else
                    maxUserIdle = c_defaultMaxUserIdleSeconds;

                int timerCheck;
                if (this.TimerCheckPeriodSeconds > 0)
                    timerCheck = 1000 * this.TimerCheckPeriodSeconds;
                else
                    timerCheck = 1000 * c_defaultTimerCheckPeriodSeconds;

                return new UserActivityMonitor(maxUserIdle, timerCheck);
            });
        }

        public int MaxUserIdleTimeSeconds { get; set; }
        public int TimerCheckPeriodSeconds { get; set; }

        public override void ToCSV(ref string s)
        {
            base.ToCSV(ref s);
            // The raw property values are written, so 0 appears here even when the monitor uses a
            // default.
            s += StringPool.ReadPooledString(21541) + this.MaxUserIdleTimeSeconds;
            s += StringPool.ReadPooledString(21590) + this.TimerCheckPeriodSeconds;
        }

        /// <summary>
        /// Defaults to true, so the condition matches an active user; set Active to false to match
        /// an idle user.
        /// </summary>
        private bool _isActive = true;
        private readonly Lazy<UserActivityMonitor> _activityMonitor;

        public bool Active
        {
            get { return _isActive; }
            set { _isActive = value; }
        }

        public override bool IsActive()
        {
            // True when the monitor's activity state equals the wanted state, in either direction.
            return (_activityMonitor.Value.IsActive == _isActive);
        }
    }


    internal class AppIsActivated : Condition
    {
        private readonly Lazy<MainProductInfo> _mainProductInfo;
        public AppIsActivated(string id) : base(id)
        {
            // Lazy calls GetProductInfo once and caches its result, including null, so this
            // instance never sees later product info.
            _mainProductInfo = new Lazy<MainProductInfo>(MainApplication.GetProductInfo);
        }

        public override bool IsActive()
        {
            MainProductInfo mainProductInfo = _mainProductInfo.Value;
            // Missing product info counts as not activated.
            if (mainProductInfo == null)
            {
                if (MainApplication.LogLevel > 5)
                    Log.Info(StringPool.ReadPooledString(21641));
                return false;
            }

            if (MainApplication.LogLevel > 5)
                Log.Info(StringPool.ReadPooledString(21718), mainProductInfo.IsActivated);
            return mainProductInfo.IsActivated;
        }
    }

    internal sealed class AppIsNotActivated : Condition
    {
        private readonly Lazy<MainProductInfo> _mainProductInfo;
        public AppIsNotActivated(string id) : base(id)
        {
            _mainProductInfo = new Lazy<MainProductInfo>(MainApplication.GetProductInfo);
        }

        public override bool IsActive()
        {
            MainProductInfo mainProductInfo = _mainProductInfo.Value;
            if (mainProductInfo == null)
            {
                // Missing info gives false here too, so this and AppIsActivated can both be false
                // at the same time.
                return false;
            }

            return !mainProductInfo.IsActivated;
        }
    }

    internal sealed class NOT_Inet_and_NOT_AppIsActivated : AppIsActivated
    {
        public NOT_Inet_and_NOT_AppIsActivated(string id) : base(id)
        {
        }

        public override bool IsActive()
        {
            // Active only when the base reports not activated (missing info included) and no
            // connection is found; activation is checked first, so the connectivity check is
            // skipped once activated.
            if (base.IsActive())
            {
                return false;
            }

            if (AppStatisticsManager.Check_HasInternetConnection())
            {
                return false;
            }

            return true;
        }
    }

    internal sealed class NoInet_PreCheck : Condition
    {
        public NoInet_PreCheck(string id)
            : base(id)
        {
        }

        public override bool IsActive()
        {
            // Returns the connectivity result directly: true when a connection is present.
            if (!AppStatisticsManager.Check_HasInternetConnection())
            {
                return false;
            }

            return true;
        }
    }

    internal sealed class IsLowDiskSpace : Condition
    {
        public IsLowDiskSpace(string name) : base(name)
        {
        }
        public long MaxAvailableSize { get; set; }
        public double MaxAvailableSpacePercent { get; set; }

        public override bool IsActive()
        {
            // TotalFreeSpace and TotalSize are in bytes, so MaxAvailableSize is compared in bytes.
            DriveInfo drive = new DriveInfo(StringPool.ReadPooledString(21757));
            long driveFree = drive.TotalFreeSpace;
            long driveTotal = drive.TotalSize;

            long maxAvailableSize = this.MaxAvailableSize;
            // The percent is turned into a fraction, e.g. 10 becomes 0.1.
            double maxAvailableSpacePercent = this.MaxAvailableSpacePercent / 100.0;

            // With neither limit set (both non-positive), a warning is logged and the condition
            // stays inactive.
            if (maxAvailableSpacePercent <= 0 && maxAvailableSize <= 0)
            {
                Log.Warn(StringPool.ReadPooledString(21760));
                return false;
            }

            // Each limit that is set must hold, and an unset one is ignored. Example: percent 10,
            // size 0, 50 GB free of 1000 GB gives 0.05 <= 0.1 with the size skipped, so true.
            if (((((double)driveFree / (double)driveTotal) <= maxAvailableSpacePercent) || (maxAvailableSpacePercent <= 0))
                && ((driveFree <= maxAvailableSize) || (maxAvailableSize <= 0))
                )
            {
                return true;
            }
            return false;
        }
    }


    internal sealed class IsMainAppRunning : Condition
    {
        private bool _isRunning;
        /// <summary>
        /// By default the condition matches while the main app is running.
        /// </summary>
        public IsMainAppRunning(string name) : this(name, true)
        {
        }

        public IsMainAppRunning(string name, bool isRunning)
            : base(name)
        {
            _isRunning = isRunning;
        }

        public bool Running
        {
            get { return _isRunning; }
            set { _isRunning = value; }
        }

        public override bool IsActive()
        {
            // Fetched on every call, unlike the cached info in the activation conditions.
            MainProductInfo mainProductInfo = MainApplication.GetProductInfo();
            if (mainProductInfo == null)
            {
                Log.Warn(StringPool.ReadPooledString(21890));
                return false;
            }

            return (mainProductInfo.IsRunning == _isRunning);
        }
    }


    internal sealed class IsMainAppNotActive : Condition
    {
        public IsMainAppNotActive(string condId)
            : base(condId)
        {
        }

        /// <summary>
        /// Static, so all instances share one throttle; MinValue makes the first call read the
        /// file.
        /// </summary>
        private static DateTime _lastCheck = DateTime.MinValue;
        /// <summary>
        /// Window-state flags from the file's first byte, shared by all instances; 0 counts as
        /// inactive.
        /// </summary>
        public static MainWindowStates _state = 0;

        /// <summary>
        /// Condition: Check if the AssetMonitoringProLite main window is minimized or not-in-focus
        /// </summary>
        public override bool IsActive()
        {
            // The refresh may be skipped by the throttle, in which case the cached state is
            // evaluated.
            UpdateWindowStateFromFile();
            if (IsInActive_Or_Min())
            {   
                return true; // Blocked only if AssetMonitoringProLite is minimized or out-of-focus
            }

            return false;
        }

        // Used to limit log amount about IsMainAppNotActive
        private static int _cnt_IsWindow_MacShiny = 0;
        /// <summary>
        /// Remembers the last window id reported lost so that message is logged once per id.
        /// </summary>
        private static int _log_LastWindowId = 0;

        // MAIN THREAD INVOKE !!!
        private static bool IsWindow_MacShiny(int windowId)
        {
            try
            {
                // The same pooled string is passed to the lookup and compared with its result;
                // only a match returns true.
                string theTitle = CyanApplication.GetDesktopWindow_ById(windowId, StringPool.ReadPooledString(3924));
                if (theTitle == StringPool.ReadPooledString(3924))
                {
                    return true;
                }
            }
            catch (Exception x)
            {
                // Only the first three failures are logged, and the counter is never reset.
                if (_cnt_IsWindow_MacShiny++ < 3)
                {
                    Log.Error(StringPool.ReadPooledString(22022), x);
                }
            }
            return false;
        }

        /// <summary>
        /// Hide_Minimize flags win; otherwise the window is inactive unless a Show_CurrentFocus
        /// flag is set, so state 0 counts as inactive.
        /// </summary>
        private static bool IsInActive_Or_Min()
        {
            // Highest Priority: Hidden or Minimized
            if ((_state & MainWindowStates.Hide_Minimize) != 0)
            {
                return true; // Blocked only if aurora is hide or minimized
            }

            // Lower Priority: Not focused, but visible
            if ((_state & MainWindowStates.Show_CurrentFocus) == 0)
            {
                return true; // Block if Aurora is not running or visible, but not in-focus
            }

            return false;
        }

        public static void UpdateWindowStateFromFile()
        {
            MainProductInfo mainProductInfo = MainApplication.GetProductInfo();
            // Returns without touching _state or _lastCheck, so the previous state is evaluated
            // again.
            if (mainProductInfo == null)
            {   // AssetMonitoringProLite is not running
                return;
            }

            // Throttle: with an interval of 10 and a last read 4 seconds ago, the file is not
            // read.
            long secondsFromLastCheck = (long)((DateTime.Now - _lastCheck).TotalSeconds);
            if (secondsFromLastCheck < IdleCondition.CheckIntervalSeconds)
            {   // Not yet time to check file..
                return;
            }

            // Stamped before reading so that failed reads are throttled too; stamped again at the
            // end so time spent waiting on the main thread also counts.
            _lastCheck = DateTime.Now;
            try
            {
                string sharedDir = Util.IO.Extensions.ExpandTildeInPath(CyanApplication.AppSharedDirPath);
                string windowStateFile = Path.Combine(sharedDir, StringPool.ReadPooledString(22077));

                FileInfo fi = new FileInfo(windowStateFile);
                if (fi.Exists)
                {
                    byte[] data = File.ReadAllBytes(windowStateFile);
                    _state = (MainWindowStates)data[0];

                    // The window id is checked only when the flags say visible and focused and the
                    // file has at least 9 bytes: one flag byte, then a 64-bit id at offset 1 in
                    // machine byte order.
                    if (!IsInActive_Or_Min() && data.Length >= 9)
                    {   // Main aurora window is reported as visible, but check if the window is actually still valid ?
                        ulong windowId = BitConverter.ToUInt64(data, 1);
                        CyanApplication app = CyanApplication.SharedApplication;
                        // The window lookup is made on the main thread: directly when already
                        // there, otherwise by posting to the main thread context.
                        if (app.IsMainThread())
                        {
                            if (!IsWindow_MacShiny((int)windowId))
                            {
                                _state = 0;
                            }
                        }
                        else
                        {   // Main Thread
                            bool done = false;
                            app.MainThreadContext.Post(() =>
                            {
                                if (!IsWindow_MacShiny((int)windowId))
                                {
                                    _state = 0;
                                    if (MainApplication.LogLevel > 0 && _log_LastWindowId != (int)windowId)
                                    {
                                        _log_LastWindowId = (int)windowId;
                                        Log.Info(StringPool.ReadPooledString(77624),
                                            (int)windowId);
                                    }
                                }
                                done = true;
                            });

                            // Waits at most about one second (10 × 100 ms). If the posted check
                            // has not finished, the file's state is used now, and the callback may
                            // still clear _state later.
                            for (int ndx = 0; ndx < 10; ndx++)
                            {
                                if (done)
                                    break;
                                System.Threading.Thread.Sleep(100);
                            }
                        }
                    }

                    // Logs the resulting state only at log levels above 2.
                    if (MainApplication.LogLevel > 2)
                    {
                        Log.Info(string.Format(StringPool.ReadPooledString(22098), _state));
                    }
                }
                else
                {
                    if (MainApplication.LogLevel > 2)
                    {
                        Log.Info(StringPool.ReadPooledString(22153));
                    }
                }
            }
            catch (Exception e)
            {
                // Any read or lookup failure is logged and leaves _state as last assigned.
                Log.Error(e);
            }
            _lastCheck = DateTime.Now;
        }
    }

    internal sealed class IsAvActivated : Condition
    {
        public IsAvActivated(string id) : base(id)
        {
        }

        public override bool IsActive()
        {
            // Always inactive, whatever the product state.
            return false;
        }
    }
}
