/*
 * Holds one tray notification's settings and works out how long it must wait before it may be
 * shown again. Its show count, period index and last show date are stored as CyanProductInfo
 * registry values and loaded lazily, once per instance, by EnsureReadFromReg. Instances with the
 * same GroupName share a count, an index and a date through static concurrent dictionaries and
 * group registry keys. DontShowBefore builds the wait from the last show date, a cap period from
 * Get_IsCapAfter or DecayTracker values, and PeriodSeconds, and CanShow tests that wait against
 * zero. IncreaseShowCount bumps the count, stamps the date, advances the trackers and may step to
 * the next entry of PeriodSecondsCap_arr.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using Util.IO;
using Util;
using Util.Cyan;
using Util.Statistics;
using Notifications;
using TrayAgent.Notifications;
using TrayAgent;

namespace TrayAgent.Notifications
{
/// <summary>
/// There is one instance per configured notification name, and that name forms the per-notification
/// registry paths such as trayagent/&lt;name&gt;/Count.
/// </summary>
public sealed class NotificationInfo
    {
        /// <summary>
        /// Priority the constructor assigns until a caller sets Priority.
        /// </summary>
        private const int c_defaultNotificationPriority = 100;
        
        /// <summary>
        /// Default PeriodSeconds: with no cap in force, DontShowBefore lets the notification
        /// reappear one second after its last show.
        /// </summary>
        private const int c_defaultNotificationPeriodSec = 1;

        private readonly string _id;

        /// <summary>
        /// Current cap period in seconds. It starts at -1 from the constructor,
        /// InitCur_PeriodSecondsCap replaces it with an entry of PeriodSecondsCap_arr, and
        /// Get_IsCapAfter returns it as capAfterSeconds once the show-count cap is exceeded.
        /// </summary>
        private long _periodSecondsCap;

        /// <summary>
        /// Cap periods selected by the persisted period index. When this is null the index is never
        /// advanced, and the cap stays whatever PeriodSecondsCap holds.
        /// </summary>
        public long[] PeriodSecondsCap_arr;

        /// <summary>
        /// Only TEST_FasterTime fills the org_ fields, taking a snapshot before it shrinks the live
        /// values. ToCSV prints these snapshots, so before that call they print as 0 or, for the
        /// array, are left out.
        /// </summary>
        private long org_PeriodSeconds;

        private long org_StartDelaySeconds;

        private long org_PeriodSecondsCap;

        private long org_CapAfterInstDateSeconds;

        private long[] org_PeriodSecondsCap_arr;

        /// <summary>
        /// Their counts, dates and current values are merged by maximum into the ordinary cap and
        /// wait computations. A null array turns that merging off.
        /// </summary>
        public DecayTracker[] _sharedNotifSettings;
        /// <summary>
        /// Only ToCSV writes these names out.
        /// </summary>
        public  string[] _sharedNotifSettings_Names;
        /// <summary>
        /// DontShowBefore_SubsetOnly consults these trackers first and on their own. A non-negative
        /// wait from them ends the check early, but it cannot by itself allow a show.
        /// </summary>
        public  DecayTracker[] _sharedNotifSettings_SubsetOnly;
        public  string[] _sharedNotifSettings_SubsetOnly_Names;

        /// <summary>
        /// Set before the first load is attempted, so a failed registry read is logged once and
        /// never retried for this instance.
        /// </summary>
        private bool _readFromRegistry;
        /// <summary>
        /// Cached show count and period index. For a grouped notification the getters overwrite
        /// them from the shared dictionaries on every read.
        /// </summary>
        private int _regShowCount;
        private int _regPeriodIdx;

        /// <summary>
        /// Per-notification last show time in UTC. DateTime.MinValue means never shown, which makes
        /// the elapsed time huge and the computed wait strongly negative.
        /// </summary>
        private DateTime _regShowDate = DateTime.MinValue;

        /// <summary>
        /// Update_logInfo_Show fills this with a JSON-like fragment of diagnostic text.
        /// </summary>
        public string _logInfo_Show = string.Empty;

        /// <summary>
        /// Counts calls so that TEST_FasterTime acts only on its first call.
        /// </summary>
        private int _cntCalls_TEST_FasterTime;

        /// <summary>
        /// The defaults leave both caps inactive. An int count can never exceed CapAfterShowCount
        /// of int.MaxValue, and Get_IsCapAfter treats a CapAfterInstDateSeconds of -1 as off.
        /// </summary>
        public NotificationInfo(string id)
        {
            Check.ArgumentNotWhiteSpace(id, "id");
            _id = id;

            Priority = c_defaultNotificationPriority;
            PeriodSeconds = c_defaultNotificationPeriodSec;
            Kind = NotificationKind.Unknown;
            DisplayPosition = DisplayPosition.TopRight;
            CapAfterShowCount = int.MaxValue;
            _periodSecondsCap = -1;
            CapAfterInstDateSeconds = -1;
            InetCheck = -1;
        }

        /// <summary>
        /// Process-wide state keyed by GroupName, so every instance in a group reads and writes one
        /// show count, period index and show date. EnsureReadFromReg creates the entries, and the
        /// setters and SetShowDate update them.
        /// </summary>
        private static ConcurrentDictionary<string, int> _dict_GroupPeriodIdx = new ConcurrentDictionary<string, int>();
        private static ConcurrentDictionary<string, int> _dict_GroupShowCount = new ConcurrentDictionary<string, int>();
        private static ConcurrentDictionary<string, DateTime> _dict_GroupShowDate = new ConcurrentDictionary<string, DateTime>();

        public string Name { get { return _id; } }
        public int Priority { get; set; }
        public int? ToXml { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string SubmitButtonText { get; set; }
        public string RejectButtonText { get; set; }
        public string IconPath { get; set; }
        public Icons Icon { get; set; }
        public NotificationAction SubmitCommand { get; set; }
        public NotificationAction RejectCommand { get; set; }
        public NotificationAction ContentClickedCommand { get; set; }

        public int Override { get; set; }
        public PanelDimension PanelSize { get; set; }
        private string[] _triggerNames = EmptyArray<string>.Value;
        public string[] Triggers
        {
            get { return _triggerNames; }
            set
            {
                // Each trigger name must be non-blank. The array reference is stored as given, not
                // copied.
                Util.Check.ArgumentNotNullAndValid(value, "value", list => list.All(n => !string.IsNullOrWhiteSpace(n)));
                _triggerNames = value;
            }
        }
        private Condition[] _expiredConditions = EmptyArray<Condition>.Value;
        public Condition[] ExpiredConditions
        {
            get { return _expiredConditions; }
            set
            {
                // Null is rejected but an empty array is allowed, and ToCSV skips empty condition
                // arrays.
                Util.Check.ArgumentNotNull(value, "value");
                _expiredConditions = value;
            }
        }
        private Condition[] _conditions = EmptyArray<Condition>.Value;
        public Condition[] Conditions
        {
            get { return _conditions; }
            set
            {
                Util.Check.ArgumentNotNull(value, "value");
                _conditions = value;
            }
        }
        public long StartDelaySeconds { get; set; }
        public long PeriodSeconds { get; set; }
        public long PeriodSecondsCap { get { return _periodSecondsCap; } set { _periodSecondsCap = value; } }
        public long DisplayTimeoutSeconds { get; set; }
        public string BuyNowUrl { get; set; }
        public NotificationKind Kind { get; set; }
        public DisplayPosition DisplayPosition { get; set; }
        public int InetCheck { get; set; }
        public string ContentUrl { get; set; }
        public string UrlParams { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int NoCloseTitle { get; set; }
        public int NoScroll { get; set; }
        public int JDat { get; set; }
        public int JDatSystemInfo { get; set; }
        public int JDatFreeDiskSpace { get; set; }
        public int JDatFreeMemory { get; set; }
        public int JDatVolumeMounted { get; set; }
        public int JDatNetworkConnected { get; set; }
        public int JDatBattery { get; set; }
        public string GroupName { get; set; }
        public int CapAfterShowCount { get; set; }
        public long CapAfterInstDateSeconds { get; set; }
        
        /// <summary>
        /// An empty string counts as no group here. ToCSV tests only for null, so an empty
        /// GroupName is printed but its state is not shared.
        /// </summary>
        private bool HasGroupName { get { return !string.IsNullOrEmpty(GroupName); } }

        /// <summary>
        /// Every accessor that needs persisted state calls this first. For a group, a show count
        /// already in the dictionary means another instance has loaded the group, so the registry
        /// reads for count and index are skipped. Otherwise both values are read from the group or
        /// per-name registry paths and seeded into the dictionaries. The group date is read once
        /// per group, while the per-name date is always read from the registry.
        /// </summary>
        private void EnsureReadFromReg()
        {
            if (_readFromRegistry)
                return;
            _readFromRegistry = true;

            bool foundShowCountInDict = false;
            if (HasGroupName)
            {
                // When the key is absent, TryGetValue writes 0 to _regShowCount, which is also the
                // fallback when the registry holds no value.
                foundShowCountInDict = _dict_GroupShowCount.TryGetValue(GroupName, out _regShowCount);
            }

            var cyanProductInfo = CyanProductInfo.Current;

            if(!foundShowCountInDict)
            {
                // Should load from Registry ShowCount and PeriodIdx
                var regPath = HasGroupName ? "trayagent/$group_Count/" + GroupName : "trayagent/" + Name + "/Count";
                try
                {

                    var obj = cyanProductInfo.GetRegistryValue(regPath);
                    // The value is unboxed as int. A non-int value throws, the catch below logs
                    // it, and the count keeps its earlier value.
                    if (obj != null)
                        _regShowCount = (int)obj;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }


                // Seeding the dictionary even after a failed read makes sure the key exists, which
                // the RegShowCount getter depends on when it indexes the dictionary.
                if (HasGroupName)
                    _dict_GroupShowCount[GroupName] = _regShowCount;

                // read ShowCount done
                regPath = HasGroupName ? "trayagent/$group_PeriodI/" + GroupName : "trayagent/" + Name + "/PeriodIdx";
                try
                {

                    var obj = cyanProductInfo.GetRegistryValue(regPath);
                    if (obj != null)
                        _regPeriodIdx = (int)obj;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }


                // Seeded for the same reason, so the RegPeriodIdx getter can index the dictionary.
                if (HasGroupName)
                    _dict_GroupPeriodIdx[GroupName] = _regPeriodIdx;
            }


            if (HasGroupName)
            {
                // Only the first instance of a group loads the group date. Later instances keep
                // whatever SetShowDate has stored since.
                if (!_dict_GroupShowDate.ContainsKey(GroupName))
                {
                    DateTime? savedDate = null;
                    try
                    {
                        savedDate = cyanProductInfo.GetRegistryDateTime("trayagent/$group_Date/" + GroupName);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }

                    // A missing date is stored as DateTime.MinValue, so the key always exists for
                    // the indexer in DontShowBefore.
                    if (savedDate.HasValue)
                        _dict_GroupShowDate[GroupName] = savedDate.Value;
                    else
                        _dict_GroupShowDate[GroupName] = DateTime.MinValue;
                }
            }

            // Should load from Registry LastShowDate. Only registry, no dict used
            try
            {
                var savedDate = cyanProductInfo.GetRegistryDateTime("trayagent/" + Name + "/Date");
                if (savedDate.HasValue)
                    _regShowDate = savedDate.Value;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            // Diagnostic echo only. The format truncates to whole seconds and adds group
            // separators: for example, 3725.8 seconds since the last show prints as 3,725s ago
            // under a comma-separated culture.
            if (MainApplication.LogLevel > 1)
            {
                // Echo the loaded stuff
                string strShowDate;
                if (_regShowDate == DateTime.MinValue)
                    strShowDate = "never";
                else
                    strShowDate = string.Format("{0,0:n0}s ago", (long)(DateTime.UtcNow - _regShowDate).TotalSeconds);

                var strRet = string.Format("NotificationInfo.EnsureReadFromReg() for {0}: showDate={1} (loc={2}), showCount={3}", Name, _regShowDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), strShowDate, _regShowCount);
                if (HasGroupName)
                {
                    DateTime dateShown;
                    int showCount;
                    dateShown = _dict_GroupShowDate[GroupName];
                    showCount = _dict_GroupShowCount[GroupName];
                    if (dateShown == DateTime.MinValue)
                        strShowDate = "never";
                    else
                        strShowDate = string.Format("{0,0:n0}s ago", (long)(DateTime.UtcNow - dateShown).TotalSeconds);
                    strRet += string.Format(", group [showDate={0} (loc={1}), showCount={2}])", dateShown.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), strShowDate, showCount);
                }
                Log.Info(strRet);
            }

        } // EnsureReadFromReg()

        /// <summary>
        /// Builds diagnostic text without changing the counters. The shared adjustment works on a
        /// local copy of the show date, and the capAfterSeconds reported is the value after tracker
        /// adjustment. The summary from NotificationManager.GetDiagnosticsSummary is appended under
        /// OrName.
        /// </summary>
        public void Update_logInfo_Show()
        {
            // Starts empty rather than null so the helper methods build their messages. A null
            // string would switch message building off.
            string logInfoStr = string.Empty;

            var showDate = _regShowDate;
            string strAdjSharedShowDate;
            SharedNotifSettings_Adjust_ShowDate(ref showDate, ref logInfoStr, out strAdjSharedShowDate);

            long capAfterSeconds;
            var capAfter = Get_IsCapAfter(out capAfterSeconds, ref logInfoStr, false);
            if (capAfter)
            {
                logInfoStr += string.Format("CapAfter had become 'true', with _periodSecondsCap={0}", _periodSecondsCap);
                // Shows which array index the current cap was taken from, next to the whole array.
                if(PeriodSecondsCap_arr != null)
                {
                    var per = RegPeriodIdx;
                    logInfoStr = logInfoStr + string.Format("(per={0})", per) + ", PeriodSecondsCap_arr=" + string.Join(",", PeriodSecondsCap_arr);
                }
            }

            string strAdjSharedPeriodSecond;
            SharedNotifSettings_Adjust_PeriodSecondsCap(ref capAfterSeconds, ref logInfoStr, out strAdjSharedPeriodSecond);

            if(HasGroupName)
            {
                logInfoStr += string.Format("Group={0}, ", GroupName);
            }
            if (strAdjSharedShowDate != null)
            {
                AddLogInfoStr(ref logInfoStr, strAdjSharedShowDate);
            }
            if (strAdjSharedPeriodSecond != null)
            {
                AddLogInfoStr(ref logInfoStr, strAdjSharedPeriodSecond);
            }

            var diagnostics = NotificationManager.GetDiagnosticsSummary();
            _logInfo_Show = string.Format("\"capAfter\": {0}, \"capAfterSeconds\": {1}, \"logInfoStr\": \"{2}\", OrName: \"{3}\"", capAfter, capAfterSeconds, logInfoStr, diagnostics);
        }

        /// <summary>
        /// The order of steps matters. The RegShowCount setter saves the new count and stamps the
        /// show date through SetShowDate. Then every tracker is incremented, and only after that is
        /// the cap tested, so both the new count and the tracker counts count toward it. Example:
        /// with CapAfterShowCount 2 and a stored count of 2, the count becomes 3, 3 &gt; 2 makes
        /// Get_IsCapAfter true, the period index rises by one, and the next cap entry is loaded.
        /// </summary>
        public void IncreaseShowCount()
        {
            var oldRegShowCount = RegShowCount;

            SharedNotifSettings_Adjust_ShowCount(ref _regShowCount);
            RegShowCount = oldRegShowCount + 1;
            
            SharedNotifSettings_Inc_ShowCount();
            SharedNotifSettings_SubsetOnly_Inc_ShowCount();
            // Each call made while capped moves one entry further, and InitCur_PeriodSecondsCap
            // clamps the index at the last entry.
            if (PeriodSecondsCap_arr != null)
            {
                if (Get_IsCapAfter())
                {
                    RegPeriodIdx = RegPeriodIdx + 1;
                    InitCur_PeriodSecondsCap();
                }
            }
        } // IncreaseShowCount()

        /// <summary>
        /// Picks the cap for the persisted index, clamped to the last entry so that a climbing
        /// index keeps the final step. Example: with entries 3600, 7200 and 86400 and an index of
        /// 5, the index is clamped to 2 and the cap becomes 86400.
        /// </summary>
        public void InitCur_PeriodSecondsCap()
        {
            if (PeriodSecondsCap_arr == null)
                return; // nothing to do
            var idx = RegPeriodIdx;
            if (idx >= PeriodSecondsCap_arr.Length)
                idx = PeriodSecondsCap_arr.Length - 1;
            _periodSecondsCap = PeriodSecondsCap_arr[idx];

        } // InitCur_PeriodSecondsCap()

        /// <summary>
        /// Updates the in-memory and group dates before the registry writes, so a failed save still
        /// affects timing within this process. The per-name key and the group key both get the same
        /// instant, and then every ordinary and subset tracker records a timestamp.
        /// </summary>
        public void SetShowDate()
        {
            var ci = CyanProductInfo.Current;
            _regShowDate = DateTime.UtcNow;
            if (HasGroupName)
            {
                _dict_GroupShowDate[GroupName] = _regShowDate;
            }
            try
            {
                ci.SaveDateTime("trayagent/" + Name + "/Date", _regShowDate, false);
                if (HasGroupName)
                    ci.SaveDateTime("trayagent/$group_Date/" + GroupName, _regShowDate, false);
            }
            catch(Exception ex)
            {
                Log.Error(ex);
            }

            SharedNotifSettings_Set_ShowDate();
            SharedNotifSettings_SubsetOnly_Set_ShowDate();
        } // SetShowDate()

        /// <summary>
        /// For a group, the getter returns the shared dictionary value, so increments made by any
        /// instance of the group are seen. EnsureReadFromReg guarantees that the dictionary key
        /// exists.
        /// </summary>
        public int RegShowCount
        {
            get
            {
                EnsureReadFromReg();
                if (HasGroupName)
                {
                    _regShowCount = _dict_GroupShowCount[GroupName];
                }
                return _regShowCount;
            }
            // Persists the count as a DWord and then stamps the show date, so every count change
            // also restarts the period measured from the last show.
            private set
            {
                EnsureReadFromReg();
                var cyanProductInfo = CyanProductInfo.Current;
                var regPath = HasGroupName ? "trayagent/$group_Count/" + GroupName : "trayagent/" + Name + "/Count";
                _regShowCount = value;
                if (HasGroupName)
                {
                    _dict_GroupShowCount[GroupName] = _regShowCount;
                }
                try
                {
                    cyanProductInfo.SetRegistryValue(regPath, _regShowCount, Microsoft.Win32.RegistryValueKind.DWord, false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }

                SetShowDate(); // save current time
            }
        } // RegShowCount

        /// <summary>
        /// Follows the same pattern as RegShowCount, except that setting it does not touch the show
        /// date.
        /// </summary>
        private int RegPeriodIdx
        {
            get
            {
                EnsureReadFromReg();
                if (HasGroupName)
                {
                    _regPeriodIdx = _dict_GroupPeriodIdx[GroupName];
                }
                return _regPeriodIdx;
            }
            set
            {
                EnsureReadFromReg();
                var cyanProductInfo = CyanProductInfo.Current;
                var regPath = HasGroupName ? "trayagent/$group_PeriodI/" + GroupName : "trayagent/" + Name + "/PeriodIdx";
                _regPeriodIdx = value;
                if (HasGroupName)
                {
                    _dict_GroupPeriodIdx[GroupName] = _regPeriodIdx;
                }
                try
                {
                    cyanProductInfo.SetRegistryValue(regPath, _regPeriodIdx, Microsoft.Win32.RegistryValueKind.DWord, false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        } // RegPeriodIdx $group_PeriodI

        /// <summary>
        /// Returns the per-name date only. When a group is set, DontShowBefore uses the group date
        /// instead.
        /// </summary>
        public DateTime LastTimeShowUtc()
        {
            EnsureReadFromReg();
            return _regShowDate;
        }

        /// <summary>
        /// Passes a null log string, which turns off message building, and adjusts the count with
        /// the full tracker set rather than the subset.
        /// </summary>
        public bool Get_IsCapAfter()
        {
            long capAfterSeconds;
            string logInfoStr = null;
            return Get_IsCapAfter(out capAfterSeconds, ref logInfoStr, false);
        }

        /// <summary>
        /// Decides whether a cap period is in force and how long it is. The show count is first
        /// raised to the highest tracker UseCount, and a count above CapAfterShowCount yields
        /// PeriodSecondsCap. Otherwise, if CapAfterInstDateSeconds is not -1 and CyanProductInfo
        /// has a creation time, an age beyond CapAfterInstDateSeconds yields that same number as
        /// the cap. Every other path returns false with capAfterSeconds set to 0.
        /// </summary>
        private bool Get_IsCapAfter(out long capAfterSeconds, ref string logInfoStr, bool SubsetOnly)
        {
            var showCount = RegShowCount;
            int orgShowCount = showCount;
            string strAdjustSharedShowCount = null;
            if (SubsetOnly)
            {
                SharedNotifSettings_SubsetOnly_Adjust_ShowCount(ref showCount);
                if (logInfoStr != null)
                    strAdjustSharedShowCount = string.Format("SubsetOnly=true; showCount was {0}, adjusted to {1}", orgShowCount, showCount);
            }
            else
            {
                SharedNotifSettings_Adjust_ShowCount(ref showCount);
                if (logInfoStr != null)
                    strAdjustSharedShowCount = string.Format("SubsetOnly=false; showCount was {0}, adjusted to {1}", orgShowCount, showCount);
            }
            // The comparison is strict: with CapAfterShowCount 3, a count of 3 is not capped and a
            // count of 4 is. When both tests hold, the show-count test wins.
            if (showCount > CapAfterShowCount)
            {
                if(logInfoStr != null)
                    AddLogInfoStr(ref logInfoStr, string.Format("showCount {0} > CapAfterShowCount {1}, current cap {2} {3}", showCount, CapAfterShowCount, PeriodSecondsCap, strAdjustSharedShowCount));
                capAfterSeconds = PeriodSecondsCap;
                return true;
            }
            if (CapAfterInstDateSeconds == -1)
            {
                if (logInfoStr != null)
                    AddLogInfoStr(ref logInfoStr, "CapAfterInstDateSeconds==-1");
                capAfterSeconds = 0;
                return false;
            }

            var ci = CyanProductInfo.Current;
            var creTime = ci.CreationTime;
            if (!creTime.HasValue)
            {
                if(logInfoStr != null)
                    AddLogInfoStr(ref logInfoStr, "ci.CreationTime[Utc].HasValue == false");
                capAfterSeconds = 0;
                return false;
            }

            // Example: with CapAfterInstDateSeconds 604800 and a creation time eight days back,
            // 691200 > 604800, so the cap is 604800 seconds.
            var tsPeriod = DateTime.Now - creTime.Value;
            if (tsPeriod.TotalSeconds > CapAfterInstDateSeconds)
            {
                if (logInfoStr != null)
                    AddLogInfoStr(ref logInfoStr, string.Format("tsPeriod.TotalSeconds[{0}] > CapAfterInstDateSeconds[{1}]", tsPeriod.TotalSeconds, CapAfterInstDateSeconds));
                capAfterSeconds = CapAfterInstDateSeconds;
                return true;
            }

            if (logInfoStr != null) {
                AddLogInfoStr(ref logInfoStr, string.Format(" - showCount[{0}] not > CapAfterShowCount[{1}]", showCount, CapAfterShowCount));
                AddLogInfoStr(ref logInfoStr, string.Format(" - tsPeriodTotalSeconds[{0}] not > CapAfterInstDateSeconds[{1}]", tsPeriod.TotalSeconds, CapAfterInstDateSeconds));
            }
            capAfterSeconds = 0;
            return false;
        } // Get_IsCapAfter(out long capAfterSeconds, ref string logInfoStr)

        /// <summary>
        /// Same as the ref overload, but with message building switched off.
        /// </summary>
        public TimeSpan DontShowBefore()
        {
            string logInfoStr = null;
            return DontShowBefore(ref logInfoStr);
        }

        /// <summary>
        /// A null target means logging is off, so the message is dropped. A blank target is
        /// replaced rather than appended to, so no leading separator appears.
        /// </summary>
        private void AddLogInfoStr(ref string logInfoStr, string s)
        {
            if (logInfoStr == null)
                return;
            if (string.IsNullOrWhiteSpace(logInfoStr))
                logInfoStr = s;
            else
                logInfoStr = logInfoStr + ";" + s;
        }

        /// <summary>
        /// Returns null when there are no subset trackers or when no positive cap results.
        /// Otherwise it returns the cap minus the time since the later of the given date and the
        /// newest subset tracker timestamp, which may be negative. The cap comes from
        /// Get_IsCapAfter using the subset-adjusted count, and any larger subset tracker
        /// CurrentValue raises it, so a tracker value alone can impose a cap.
        /// </summary>
        private TimeSpan? DontShowBefore_SubsetOnly(ref string logInfoStr, DateTime date)
        {
            if (_sharedNotifSettings_SubsetOnly == null)
                return null;

            string strAdjSharedShowDate, strAdjSharedPeriodSecond;
            long capAfterSeconds;
            Get_IsCapAfter(out capAfterSeconds, ref logInfoStr, true);

            SharedNotifSettings_SubsetOnly_Adjust_ShowDate(ref date, ref logInfoStr, out strAdjSharedShowDate);
            var tsFromShow = DateTime.UtcNow - date;

            SharedNotifSettings_SubsetOnly_Adjust_PeriodSecondsCap(ref capAfterSeconds, ref logInfoStr, out strAdjSharedPeriodSecond);

            if (capAfterSeconds > 0)
            {

                TimeSpan tsDontShow;
                // explicitly cap-period
                try
                {
                    // Example: a cap of 3600 with the last show 600 seconds ago gives 3000
                    // seconds, and with the last show 4000 seconds ago gives -400 seconds. Both
                    // branches below return this same span and differ only in their message.
                    tsDontShow = TimeSpan.FromSeconds(capAfterSeconds - tsFromShow.TotalSeconds);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                if (tsFromShow.TotalSeconds < capAfterSeconds)
                {
                    if (logInfoStr != null)
                    {
                        if (strAdjSharedShowDate != null)
                            AddLogInfoStr(ref logInfoStr, strAdjSharedShowDate);
                        if (strAdjSharedPeriodSecond != null)
                            AddLogInfoStr(ref logInfoStr, strAdjSharedPeriodSecond);
                        AddLogInfoStr(ref logInfoStr, string.Format("capAfterSeconds[{0}] > tsFromShow.TotalSeconds[{1}] => tsDontShow[{2}]", capAfterSeconds, tsFromShow.TotalSeconds, tsDontShow));
                    }
                    return tsDontShow;
                }
                else
                {
                    if (logInfoStr != null)
                        AddLogInfoStr(ref logInfoStr, string.Format("capAfterSeconds[{0}] not > tsFromShow.TotalSeconds[{1}] => tsDontShow[{2}]", capAfterSeconds, tsFromShow.TotalSeconds, tsDontShow));
                    return tsDontShow;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns how long to wait before the next show, where zero or negative means it may show
        /// now. The order of precedence is a non-negative subset wait, then a positive cap period,
        /// then the plain PeriodSeconds. Each is measured from the per-name or group date, moved
        /// forward to the newest ordinary tracker timestamp.
        /// </summary>
        public TimeSpan DontShowBefore(ref string logInfoStr)
        {
            EnsureReadFromReg();
            string strAdjSharedShowDate, strAdjSharedPeriodSecond;

            // For periods
            var showDate = _regShowDate;
            // For a group, the group date replaces the per-name date even when it is older. That
            // case always goes to the error log, but it is added to the message only when logging
            // is on.
            if (HasGroupName)
            {
                DateTime groupShowDate;
                groupShowDate = _dict_GroupShowDate[GroupName];
                if (groupShowDate < _regShowDate)
                {
                    var strMsg = string.Format("TrayAgent.NotificationInfo: minor consistency inconsistency noticed: _dict_GroupShowDate[{0}] {1} is < _regShowDate [{2}]",
                        GroupName, groupShowDate, _regShowDate);
                    Log.Error(strMsg);
                    AddLogInfoStr(ref logInfoStr, strMsg);
                }
                else if (logInfoStr != null)
                {
                    AddLogInfoStr(ref logInfoStr, string.Format("_dict_GroupShowDate[{0}] {1} is > than _regShowDate [{2}]",
                        GroupName, groupShowDate, _regShowDate));
                }
                showDate = groupShowDate;
            }

            {
                var subsetWait = DontShowBefore_SubsetOnly(ref logInfoStr, showDate);
                if (subsetWait.HasValue)
                {
                    // A negative subset wait means the subset cap has passed, but the notification
                    // must still pass the ordinary checks below.
                    if (subsetWait.Value.TotalMilliseconds >= 0)
                        return subsetWait.Value;
                }
            }

            long capAfterSeconds;
            Get_IsCapAfter(out capAfterSeconds, ref logInfoStr, false);

            // Moves the reference date forward to the newest tracker timestamp, so a show recorded
            // by any shared tracker delays this notification too.
            SharedNotifSettings_Adjust_ShowDate(ref showDate, ref logInfoStr, out strAdjSharedShowDate);
            var tsFromShow = DateTime.UtcNow - showDate;

            SharedNotifSettings_Adjust_PeriodSecondsCap(ref capAfterSeconds, ref logInfoStr, out strAdjSharedPeriodSecond);
            // Any positive cap, whether from Get_IsCapAfter or from a tracker value, replaces
            // PeriodSeconds entirely.
            if (capAfterSeconds > 0)
            {
                TimeSpan tsDontShow;
                // explicitly cap-period
                try
                {
                    tsDontShow = TimeSpan.FromSeconds(capAfterSeconds - tsFromShow.TotalSeconds);
                }
                catch(Exception ex)
                {
                    throw ex;
                }
                if (tsFromShow.TotalSeconds < capAfterSeconds)
                {
                    if (logInfoStr != null)
                    {
                        if (strAdjSharedShowDate != null)
                            AddLogInfoStr(ref logInfoStr, strAdjSharedShowDate);
                        if(strAdjSharedPeriodSecond != null)
                            AddLogInfoStr(ref logInfoStr, strAdjSharedPeriodSecond);
                        AddLogInfoStr(ref logInfoStr, string.Format("capAfterSeconds[{0}] > tsFromShow.TotalSeconds[{1}] => tsDontShow[{2}]", capAfterSeconds, tsFromShow.TotalSeconds, tsDontShow));
                    }
                    return tsDontShow;
                }
                else
                {
                    if (logInfoStr != null)
                        AddLogInfoStr(ref logInfoStr, string.Format("capAfterSeconds[{0}] not > tsFromShow.TotalSeconds[{1}] => tsDontShow[{2}]", capAfterSeconds, tsFromShow.TotalSeconds, tsDontShow));
                    return tsDontShow;
                }
            }
            // Used when no cap is in force. Example: with the default PeriodSeconds of 1 and the
            // last show 10 seconds ago, the result is -9 seconds. A notification never shown
            // measures from DateTime.MinValue and gets a very large negative span.
            var ts = TimeSpan.FromSeconds(PeriodSeconds - tsFromShow.TotalSeconds);
            if (tsFromShow.TotalSeconds < PeriodSeconds)
            {
                if (logInfoStr != null)
                    AddLogInfoStr(ref logInfoStr, string.Format("PeriodSeconds[{0}] > tsFromShow.TotalSeconds[{1}] => ts[{2}]", PeriodSeconds, tsFromShow.TotalSeconds, ts));
                return ts;
            }
            else
            {
                if(logInfoStr != null)
                    AddLogInfoStr(ref logInfoStr, string.Format("PeriodSeconds[{0}] not > tsFromShow.TotalSeconds[{1}] => ts[{2}]", PeriodSeconds, tsFromShow.TotalSeconds, ts));
                return ts;
            }
        }

        /// <summary>
        /// A wait of exactly zero counts as showable, and any positive remainder blocks the show.
        /// </summary>
        public bool CanShow()
        {
            if (DontShowBefore().TotalMilliseconds > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Clears only the cached count and date. Registry values, group dictionaries and the
        /// loaded flag remain, so a grouped notification's count comes back from the dictionary on
        /// the next RegShowCount read.
        /// </summary>
        public void Test_ResetCounters()
        {
            _regShowCount = 0;
            _regShowDate = DateTime.MinValue;
        }

        /// <summary>
        /// Copies element by element, so later in-place changes to the source, such as
        /// TEST_FasterTime shrinking it, do not reach the copy. A null source gives null.
        /// </summary>
        public static long[] Copy_Array(long[] arr)
        {
            if (arr == null)
                return null;
            long[] ret = new long[arr.Length];
            for (int i = 0; i < arr.Length; i++)
                ret[i] = arr[i];
            return ret;
        }

        /// <summary>
        /// Takes a snapshot of the configured timings into the org_ fields, then applies an integer
        /// square root to each positive timing, once per level. Example: a PeriodSeconds of 3600
        /// becomes 60 at level 1 and 7 at level 2, since the root of 60 is truncated. Level 0 only
        /// takes the snapshot.
        /// </summary>
        public void TEST_FasterTime(int level)
        {
            // Only the first call acts. Later calls log and return, so the snapshot is not
            // overwritten with values that are already shrunk.
            if(_cntCalls_TEST_FasterTime++ > 0)
            {
                Log.Error("Don's call NotificationInfo::TEST_FasterTime multiple times");
                return;
            }

            org_PeriodSeconds = PeriodSeconds;
            org_StartDelaySeconds = StartDelaySeconds;
            org_PeriodSecondsCap = PeriodSecondsCap;
            org_CapAfterInstDateSeconds = CapAfterInstDateSeconds;
            org_PeriodSecondsCap_arr = Copy_Array(PeriodSecondsCap_arr);

            if (level == 0)
                return;
            for (int i = 0; i < level; i++)
            {
                // 1 hour into 1 minute
                if (PeriodSeconds > 0)
                    PeriodSeconds = (long)Math.Sqrt(PeriodSeconds);
                if (StartDelaySeconds > 0)
                    StartDelaySeconds = (int)Math.Sqrt(StartDelaySeconds);
                if (_periodSecondsCap > 0)
                    _periodSecondsCap = (long)Math.Sqrt(_periodSecondsCap);
                if (CapAfterInstDateSeconds > 0)
                    CapAfterInstDateSeconds = (long)Math.Sqrt(CapAfterInstDateSeconds);
                if (PeriodSecondsCap_arr != null)
                {
                    int len = PeriodSecondsCap_arr.Length;
                    for (int idx = 0; idx < len; idx++)
                    {
                        if((PeriodSecondsCap_arr[idx]) > 0)
                            PeriodSecondsCap_arr[idx] = (long)Math.Sqrt(PeriodSecondsCap_arr[idx]);
                    }
                }
            }
            // If a cap is already in force, the current cap is reloaded from the shrunk array,
            // replacing the separately shrunk _periodSecondsCap.
            if(PeriodSecondsCap_arr != null)
            {
                if (Get_IsCapAfter())
                    InitCur_PeriodSecondsCap();
            }

        }
        /// <summary>
        /// Raises showCount to the largest tracker UseCount and never lowers it, and with no
        /// trackers the value passes through unchanged. Example: an own count of 2 with tracker
        /// counts 5 and 1 gives 5.
        /// </summary>
        private  void SharedNotifSettings_Adjust_ShowCount(ref int showCount)
        {
            if (_sharedNotifSettings == null)
                return;

            foreach (var tracker in _sharedNotifSettings)
            {
                var trackerCount = tracker.UseCount;
                if (trackerCount > showCount)
                    showCount = trackerCount;
            }
            return;
        }

        /// <summary>
        /// Applies the same maximum rule to the cap, using CurrentValue. info holds the message for
        /// the last raise, which names the tracker that supplied the final maximum. It stays null
        /// when nothing raised the cap or logging is off.
        /// </summary>
        private  void SharedNotifSettings_Adjust_PeriodSecondsCap(ref long cap, ref string logInfoStr, out string info )
        {
            info = null;
            if (_sharedNotifSettings == null)
                return;

            foreach(var tracker in _sharedNotifSettings)
            {
                var trackerCap = tracker.CurrentValue;
                if (trackerCap > cap)
                {
                    cap = trackerCap;
                    if(logInfoStr != null)
                        info = string.Format("SharedNotifSettings_Adjust_PeriodSecondsCap: Name={1}, cap2={0}", cap, tracker.KeySuffix);
                }
            }
        } // SharedNotifSettings_Adjust_PeriodSecondsCap

        /// <summary>
        /// Moves showDate forward to the newest LastSavedUtc among the trackers, and a tracker date
        /// that is not later leaves it unchanged.
        /// </summary>
        private  void SharedNotifSettings_Adjust_ShowDate(ref DateTime showDate, ref string logInfoStr, out string info)
        {
            info = null;
            if (_sharedNotifSettings == null)
                return;
            foreach (var tracker in _sharedNotifSettings)
            {
                var trackerDate = tracker.LastSavedUtc;
                if (trackerDate > showDate)
                {
                    showDate = trackerDate;
                    if(logInfoStr != null)
                        info = string.Format("nis.LastTimeShowUtc() [from SharedNotifSettings] [to-be] {0}", showDate);
                }
            }
        }

        /// <summary>
        /// IncreaseShowCount calls this after saving the own count, running IncrementAndSave once
        /// on each tracker per call.
        /// </summary>
        private  void SharedNotifSettings_Inc_ShowCount()
        {
            if (_sharedNotifSettings == null)
                return;
            foreach (var tracker in _sharedNotifSettings)
            {
                tracker.IncrementAndSave();
            }
        }

        /// <summary>
        /// SetShowDate calls this, so every RegShowCount write also timestamps every tracker.
        /// </summary>
        private  void SharedNotifSettings_Set_ShowDate()
        {
            if (_sharedNotifSettings == null)
                return;
            foreach (var tracker in _sharedNotifSettings)
            {
                tracker.SaveTimestamp();
            }
        }

        /// <summary>
        /// Subset counterpart of the maximum rule, used only when Get_IsCapAfter is asked for the
        /// subset.
        /// </summary>
        private  void SharedNotifSettings_SubsetOnly_Adjust_ShowCount(ref int showCount)
        {
            if (_sharedNotifSettings_SubsetOnly == null)
                return;

            foreach (var tracker in _sharedNotifSettings_SubsetOnly)
            {
                var trackerCount = tracker.UseCount;
                if (trackerCount > showCount)
                    showCount = trackerCount;
            }
            return;
        } // SharedNotifSettings_SubsetOnly_Adjust_ShowCount()

        /// <summary>
        /// Subset counterpart of the cap maximum, called only from DontShowBefore_SubsetOnly.
        /// </summary>
        private  void SharedNotifSettings_SubsetOnly_Adjust_PeriodSecondsCap(ref long cap, ref string logInfoStr, out string info)
        {
            info = null;
            if (_sharedNotifSettings_SubsetOnly == null)
                return;

            foreach (var tracker in _sharedNotifSettings_SubsetOnly)
            {
                var trackerCap = tracker.CurrentValue;
                if (trackerCap > cap)
                {
                    cap = trackerCap;
                    if(logInfoStr != null)
                        info = string.Format("SharedNotifSettings_SubsetOnly_Adjust_PeriodSecondsCap [cap to-be] {0}", cap);
                }
            }
        } // SharedNotifSettings_SubsetOnly_Adjust_PeriodSecondsCap()

        /// <summary>
        /// Subset counterpart of the date maximum, also called only from DontShowBefore_SubsetOnly.
        /// </summary>
        private  void SharedNotifSettings_SubsetOnly_Adjust_ShowDate(ref DateTime showDate, ref string logInfoStr, out string info)
        {
            info = null;
            if (_sharedNotifSettings_SubsetOnly == null)
                return;
            foreach (var tracker in _sharedNotifSettings_SubsetOnly)
            {
                var trackerDate = tracker.LastSavedUtc;
                if (trackerDate > showDate)
                {
                    showDate = trackerDate;
                    if(logInfoStr != null)
                        info = string.Format("SharedNotifSettings_SubsetOnly_Adjust_PeriodSecondsCap [showDate to-be] {0}", showDate);
                }
            }
        } // SharedNotifSettings_SubsetOnly_Adjust_ShowDate()

        /// <summary>
        /// Runs alongside the ordinary tracker increment in IncreaseShowCount, so a tracker listed
        /// in both arrays is incremented twice.
        /// </summary>
        private  void SharedNotifSettings_SubsetOnly_Inc_ShowCount()
        {
            if (_sharedNotifSettings_SubsetOnly == null)
                return;
            foreach (var tracker in _sharedNotifSettings_SubsetOnly)
            {
                tracker.IncrementAndSave();
            }
        }

        /// <summary>
        /// Runs after the ordinary tracker timestamps in SetShowDate.
        /// </summary>
        private  void SharedNotifSettings_SubsetOnly_Set_ShowDate()
        {
            if (_sharedNotifSettings_SubsetOnly == null)
                return;
            foreach (var tracker in _sharedNotifSettings_SubsetOnly)
            {
                tracker.SaveTimestamp();
            }
        }

        /// <summary>
        /// Appends comma-prefixed key=value pairs to s. Optional text is skipped when null. The
        /// HTML fields appear only for NotificationKind.Html and only when positive. Timing fields
        /// come from the org_ snapshots rather than the live values.
        /// </summary>
        public void ToCSV(ref string s)
        {
            s += ",name=" + Name ;
            s += ",priority=" + Priority;
            if (ToXml != null)
                s += ",toXml=" + ToXml;
            if (Title != null)
                s += ",title=" + Title;
            if (Message != null)
                s += ",message=" + Message;
            if(SubmitButtonText != null)
                s += ",submitButtonText=" + SubmitButtonText;
            if(RejectButtonText != null)
                s += ",rejectButtonText=" + RejectButtonText;
            s += ",submitCommand=" + SubmitCommand;
            s += ",rejectCommand=" + RejectCommand;
            s += ",contentClickedCommand=" + ContentClickedCommand;
            s += ",icon=" + Icon;
            s += ",panelSize=" + PanelSize;
            if (_triggerNames != null && _triggerNames.Length > 0)
            {
                s += ",triggers=";
                s += NotificationConfigLoader.JoinValues(_triggerNames);
            }

            // Condition ids are joined with the same comma that separates the fields.
            if (ExpiredConditions != null)
            {
                if (ExpiredConditions.Length > 0)
                {
                    s += ",expiredConditions=";
                    int i = 0;
                    foreach (var condition in ExpiredConditions)
                    {
                        if (i > 0)
                            s += ',';
                        s += condition.Id;
                        i++;
                    }
                }
            }
            if (Conditions != null)
            {
                if (Conditions.Length > 0)
                {
                    s += ",conditions=";
                    int i = 0;
                    foreach (var condition in Conditions)
                    {
                        if (i > 0)
                            s += ',';
                        s += condition.Id;
                        i++;
                    }
                }
            }
            s += ",startDelaySeconds=" + org_StartDelaySeconds;
            s += ",periodSeconds=" + org_PeriodSeconds;
            s += ",periodSecondsCap=" + org_PeriodSecondsCap;
            // When a cap array exists, a second periodSecondsCap key follows the single value.
            if (org_PeriodSecondsCap_arr != null)
            {
                if (org_PeriodSecondsCap_arr.Length > 0)
                {
                    s += ",periodSecondsCap=";
                    s += NotificationConfigLoader.JoinValues(org_PeriodSecondsCap_arr);
                }
            }

            if (_sharedNotifSettings_Names != null && _sharedNotifSettings_Names.Length > 0)
            {
                s += ",_sharedNotifSettings_Names=";
                s += NotificationConfigLoader.JoinValues(_sharedNotifSettings_Names);
            }
            if(_sharedNotifSettings_SubsetOnly_Names != null && _sharedNotifSettings_SubsetOnly_Names.Length > 0)
            {
                s += ",_sharedNotifSettings_SubsetOnly_Names=";
                s += NotificationConfigLoader.JoinValues(_sharedNotifSettings_SubsetOnly_Names);
            }
            s += ",displayTimeoutSeconds=" + DisplayTimeoutSeconds;

            if (BuyNowUrl != null)
                s += ",buyNowUrl=" + BuyNowUrl;
            s += ",notificationKind=" + Kind;
            s += ",displayPosition=" + DisplayPosition;
            s += ",inetCheck=" + InetCheck;

            if( Kind == NotificationKind.Html)
            {
                if (ContentUrl != null)
                    s += ",contentUrl=" + ContentUrl;
                if (UrlParams != null)
                    s += ",urlParams=" + UrlParams;
                if (Width > 0)
                    s += ",width=" + Width;
                if (Height > 0)
                    s += ",height=" + Height;
                if (NoCloseTitle > 0)
                    s += ",noCloseTitle=" + NoCloseTitle;
                if (NoScroll > 0)
                    s += ",noScroll=" + NoScroll;

                if (JDat > 0)
                    s += ",j_dat=" + JDat;
                if (JDatSystemInfo > 0)
                    s += ",j_dat_SystemInfo=" + JDatSystemInfo;
                if (JDatFreeDiskSpace > 0)
                    s += ",j_dat_FreeDiskSpace=" + JDatFreeDiskSpace;
                if (JDatFreeMemory > 0)
                    s += ",j_dat_FreeMemory=" + JDatFreeMemory;
                if (JDatVolumeMounted > 0)
                    s += ",j_dat_VolumeMounted=" + JDatVolumeMounted;
                if (JDatNetworkConnected > 0)
                    s += ",j_dat_NetworkConnected=" + JDatNetworkConnected;
                if (JDatBattery > 0)
                    s += ",j_dat_Battery=" + JDatBattery;
            }

            if (GroupName != null)
                s += ",groupName=" + GroupName;
            s += ",capAfterShowCount=" + CapAfterShowCount;
            s += ",capAfterInstDateSeconds=" + org_CapAfterInstDateSeconds;
        }
    } // class NotificationInfo
} // namespace TrayAgent.Notifications
