/*
 * Builds a notification configuration from XML. The root file can name a further file through its
 * conditionsFile attribute, and each loaded file can name the next, so the files form a chain.
 * Through the factory, the loader creates triggers, notifications, shared conditions and
 * shared-setting trackers, and sets their properties by reflection from attribute and element
 * names. ProcessRootElement reads each file's root attributes and visit lists and returns the next
 * path. The body content is then processed from the last file back to the root, so earlier files
 * can override notifications defined later. URL parameters, shared-setting names and the test time
 * factor are applied only after the whole chain is parsed. The factory-and-path constructor also
 * hashes every file's text, reports the hashes to statistics, and may post all contents
 * compressed.
 */
using System;
using System.Xml;
using System.Text;
using System.Reflection;
using System.Web.Script.Serialization;
using Util.IO;
using Util.Cyan;
using Util.Statistics;
using Util.Net;
using TrayAgent.Notifications;
using util_AppConfig;
using System.IO;
using System.Collections.Generic;
using Util.Diagnostics;
using System.Collections.Concurrent;
using Util;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Notifications
{
    /// <summary>
    /// All parsing state lives in instance fields filled during construction, and the public list
    /// properties expose the same lists the parser fills.
    /// </summary>
    sealed class NotificationConfigLoader
    {
        /// <summary>
        /// This is used by LoadFromXml. Without a file path, relative chained files resolve against
        /// the current directory. Nothing is hashed or uploaded here.
        /// </summary>
        private NotificationConfigLoader(NotificationFactory factory, XmlNode xmlRoot, string filePath)
        {
            // A non-blank static OnlyNotif name seeds the visit list, so readAllNotifsContent
            // keeps only notifications listed there; visited elements in the files can add more
            // names.
            if (!string.IsNullOrWhiteSpace(_sOnlyNotifName))
            {
                Log.Info(string.Format("XmlNotifGenerator.ctor: _sOnlyNotifName={0}", _sOnlyNotifName));
                _hmVisitList[_sOnlyNotifName] = true;
            }

            _factory = factory;
            _filePath = filePath;
            // The factory and path must be set before this call: the factory creates every parsed
            // object, and chained file paths are combined with the directory of _filePath.
            ProcessNestedNotifs(xmlRoot);

            // As in the file constructor: shared settings once every chained file is parsed, then
            // the test time factor.
            foreach (NotificationInfo notificationInfo in _notifications)
            {
                // Each lookup throws if a listed name has no tracker in EventTimers, which is only
                // complete once every file in the chain has been read.
                if (notificationInfo._sharedNotifSettings_Names != null)
                    notificationInfo._sharedNotifSettings = ResolveSharedSettings(notificationInfo._sharedNotifSettings_Names);
                if (notificationInfo._sharedNotifSettings_SubsetOnly_Names != null)
                    notificationInfo._sharedNotifSettings_SubsetOnly = ResolveSharedSettings(notificationInfo._sharedNotifSettings_SubsetOnly_Names);
            }

            // TestTimeFactor stays 0 unless some file sets a nonzero testTime, and LoadChainedFile
            // never lets a chained file lower it.
            ApplyTestTimeFactor(TestTimeFactor);
        }

        /// <summary>
        /// Reads only the root element's attributes: no factory is used, no notifications or
        /// triggers are built, and nothing is hashed or sent.
        /// </summary>
        public NotificationConfigLoader(string filePath)
        {
            Check.ArgumentNotWhiteSpace(filePath, "filePath");

            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops XmlDocument from fetching external DTDs or entities while
            // loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(filePath);
            _filePath = filePath;
            XmlElement eleRoot = xmlDoc.DocumentElement;
            // RootHash receives the raw conditionsFile attribute value, or null when the root has
            // none; ReadRootAttributes also validates the versions and appends the group to
            // ExtraNotes.
            RootHash = ReadRootAttributes(eleRoot);
        }

        public NotificationConfigLoader(NotificationFactory factory, string filePath)
        {
            Check.ArgumentNotNull(factory, "factory");
            Check.ArgumentNotWhiteSpace(filePath, "filePath");

            // RecordFileContent appends to these lists for the root and for every chained file, so
            // they must exist before the first call.
            _fileHashes = new List<object>();
            _fileContents = new List<object>();
            AllContents = string.Empty;

            _factory = factory;

            if (!string.IsNullOrWhiteSpace(_sOnlyNotifName))
            {
                Log.Info(string.Format("XmlNotifGenerator.ctor: _sOnlyNotifName={0}", _sOnlyNotifName));
                _hmVisitList[_sOnlyNotifName] = true;
            }

            // The root text is recorded first, so AllContents and the hash list follow load order:
            // root, then each chained file in chain order.
            RecordFileContent(filePath);

            // The file is read a second time here for parsing; if RecordFileContent failed, it
            // only logged, and this Load will raise the error.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(filePath);
            _filePath = filePath;
            XmlElement eleRoot = xmlDoc.DocumentElement;
            ProcessNestedNotifs(eleRoot);

            // Resolution waits until ProcessNestedNotifs has finished, because a notification in
            // one file may name a tracker defined in any other file of the chain.
            foreach (NotificationInfo notificationInfo in _notifications)
            {
                // If we have only names specified - create actual shared settings array.
                if (notificationInfo._sharedNotifSettings_Names != null)
                {
                    notificationInfo._sharedNotifSettings = ResolveSharedSettings(notificationInfo._sharedNotifSettings_Names);
                }
            }

            foreach (NotificationInfo notificationInfo in _notifications)
            {
                // If we have only names specified - create actual shared settings array.
                if (notificationInfo._sharedNotifSettings_SubsetOnly_Names != null)
                {
                    notificationInfo._sharedNotifSettings_SubsetOnly = ResolveSharedSettings(notificationInfo._sharedNotifSettings_SubsetOnly_Names);
                }
            }

            // Calculate All Files Content Hash...
            ContentHash = Util.Cyan.CyanApplication.CalculateMd5Hash(AllContents);

            // Registers the combined hash together with the per-file name/hash pairs gathered by
            // RecordFileContent.
            CyanApplication.SharedApplication.StatisticsController.AddObject(Util.Statistics.EventKey.NOTIF_ALL, ContentHash, _fileHashes, null, null);

            // Declared outside the try so the catch can log whatever URL was built; it is still
            // empty if the failure came earlier.
            string uri = string.Empty;

            try
            {
                // The upload runs only when the remote setting is positive and the registry value
                // differs from ContentHash, so unchanged content is not sent again once a send has
                // been stored.
                if (Util.Statistics.RemoteSettings._sendNLog > 0)
                {
                    CyanProductInfo cpi = CyanProductInfo.Current;

                    // A missing registry value never equals ContentHash, so the first run on a
                    // machine always attempts the send.
                    string sStoredHash = (string)(cpi.GetRegistryValue("_nlfh"));

                    if (sStoredHash != ContentHash)
                    {
                        JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                        // The payload is the list of hash/content pairs, serialized to JSON,
                        // encoded as UTF-8 and then gzip-compressed.
                        string jsString = jsSerializer.Serialize(_fileContents);

                        byte[] bytes2_jc = Encoding.UTF8.GetBytes(jsString);
                        byte[] bytes2_gz = Util.Statistics.Crypt.Gzip(bytes2_jc, 9, false);

                        // When compression returns null, nothing is sent and the registry is left
                        // alone, so the next load tries again.
                        if (bytes2_gz != null)
                        {
                            uri = "collect.nfs";
                            uri = CyanApplication.SharedApplication.FormatUrl(uri, false);
                            // The combined hash goes in the fh query parameter, alongside the
                            // compressed body.
                            uri += "?&fh=" + ContentHash;

                            Log.Info(uri);

                            // The constructor blocks on the post for up to 15 seconds.
                            // ConfigureAwait(false) lets the continuation run off the caller's
                            // synchronization context, so blocking here does not deadlock a UI
                            // thread.
                            ConfiguredTaskAwaitable<string> httpPostTask = Web.HttpPostAsync(uri, bytes2_gz, TimeSpan.FromSeconds(15.0)).ConfigureAwait(false);
                            // The response text is only logged; any completed post is treated as a
                            // success.
                            string resp = httpPostTask.GetAwaiter().GetResult();

                            Log.Info(string.Format("EVNT: NOTIFs: sendStatistics92-resp: {0}", resp));

                            // Store succesful send (even w/o response) as ok
                            cpi.SetRegistryValue("_nlfh", ContentHash, RegistryValueKind.String, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during the upload is logged with the URL and swallowed, leaving the
                // registry hash unchanged; construction still finishes and the test factor is
                // applied.
                Log.Error(uri, ex);
            }

            // Applied last so the scaling reaches notifications, triggers and trackers from every
            // chained file.
            ApplyTestTimeFactor(TestTimeFactor);
        }

        /// <summary>
        /// With an empty path, a conditionsFile attribute is combined with an empty base and so
        /// resolves against the current directory.
        /// </summary>
        public static NotificationConfigLoader LoadFromXml(NotificationFactory factory, string xmlContent)
        {
            return LoadFromXml(factory, xmlContent, string.Empty);
        }

        public static NotificationConfigLoader LoadFromXml(NotificationFactory factory, string xmlContent, string filePath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlContent);
            // FirstChild may be a node before the root element; _checkNode in ProcessNestedNotifs
            // accepts one specific leading node name and moves on to its next sibling.
            return new NotificationConfigLoader(factory, xmlDoc.FirstChild, filePath);
        }

        /// <summary>
        /// These properties return the live lists, typed as read-only views.
        /// </summary>
        public IReadOnlyList<IdleCondition> AppEventTriggerList { get { return _triggers; } }
        public IReadOnlyList<NotificationInfo> NotificationList { get { return _notifications; } }
        public string SourcePath { get { return _filePath; } }

        private readonly NotificationFactory _factory;

        /// <summary>
        /// TestTimeFactor and DebugLevel come from root attributes, and a chained file cannot lower
        /// either one below its earlier value.
        /// </summary>
        public int TestTimeFactor;
        /// <summary>
        /// Replaced wholesale by the last file in the chain that has the snooze attribute.
        /// </summary>
        public int[] SnoozeMinutes;
        /// <summary>
        /// MaxRevision, MaxDisplayCount and MaxRetryCount come from the minuteRepeat, minuteReboot
        /// and minuteViewUpdates attributes, and each is only ever raised. Since they start at 0,
        /// zero or negative values are ignored.
        /// </summary>
        public int MaxRevision;
        public int MaxDisplayCount;
        public int MaxRetryCount;
        /// <summary>
        /// Only ReadRootAttributes fills this, as a comma-separated list of root group values.
        /// </summary>
        public string ExtraNotes;

        /// <summary>
        /// Filled by RecordFileContent; only the factory-and-path constructor creates them, so they
        /// are null on the other two construction paths.
        /// </summary>
        private List<object> _fileHashes;
        private List<object> _fileContents;

        /// <summary>
        /// Text of every recorded file, concatenated in load order; it is the input to ContentHash.
        /// </summary>
        public string AllContents;
        public string ContentHash;
        /// <summary>
        /// Set only by the single-argument constructor, from the conditionsFile attribute.
        /// </summary>
        public string RootHash;

        public const char ListSeparator = ',';

        /// <summary>
        /// Trigger names are unique case-insensitively; _addTrigger throws on a repeat.
        /// </summary>
        private readonly List<IdleCondition> _triggers = new List<IdleCondition>();
        /// <summary>
        /// Keyed by the created condition's Id with the default case-sensitive comparer.
        /// _parseConditionFlat returns the stored object itself when a condition's name matches a
        /// key.
        /// </summary>
        private readonly Dictionary<string, Condition> _sharedConditions = new Dictionary<string, Condition>();
        private readonly List<NotificationInfo> _notifications = new List<NotificationInfo>();

        /// <summary>
        /// Trackers keyed by their name attribute; a later shared-settings entry with the same name
        /// silently replaces the earlier one.
        /// </summary>
        public ConcurrentDictionary<string, DecayTracker> EventTimers = new ConcurrentDictionary<string, DecayTracker>();

        /// <summary>
        /// When non-empty, only notifications whose names are keys here (case-sensitive) are kept.
        /// </summary>
        private readonly Dictionary<string, bool> _hmVisitList = new Dictionary<string, bool>();
        /// <summary>
        /// Filled from versionDepends elements in ProcessRootElement.
        /// </summary>
        private readonly Dictionary<string, bool> _hmVersionDependentList = new Dictionary<string, bool>();

        private string _filePath = string.Empty;

        /// <summary>
        /// -1 means no file has set debugLev; EffectiveDebugLevel then falls back to the
        /// application log level.
        /// </summary>
        public int DebugLevel = -1;

        /// <summary>
        /// The highest version seen so far; every later file in the chain must have a version at
        /// least this high.
        /// </summary>
        int _version;

        public int MinimumVersion { get { return _version; } }

        /// <summary>
        /// Static, so the value is shared by every loader instance.
        /// </summary>
        [ExternalField("OnlyNotif")]
        static string _sOnlyNotifName = string.Empty;

        /// <summary>
        /// Names matched by the parser. Some are literals, others are read from the string pool
        /// when the type is initialized.
        /// </summary>
        private static readonly string xmlAttr_MinuteRepeat = "minuteRepeat";
        private static readonly string xmlAttr_TestTime = StringPool.ReadPooledString(53146);
        private static readonly string xmlAttr_DebugLev = "debugLev";
        private static readonly string xmlAttr_Snooze = StringPool.ReadPooledString(53220);
        private static readonly string xmlAttr_Group = "group";
        private static readonly string xmlAttr_ConditionsFile = "conditionsFile";
        private static readonly string ele_Root = StringPool.ReadPooledString(53289);
        private static readonly string ele_shared_notifSettings = "shared-settings";
        private static readonly string ele_shared_notif_subsettings = StringPool.ReadPooledString(53355);
        private static readonly string ele_shared_notifSettings_Item = StringPool.ReadPooledString(53416);
        private static readonly string ele_shared_notif_subsettings_Item = StringPool.ReadPooledString(53453);
        private static readonly string xmlAttr_Tags = StringPool.ReadPooledString(53512);
        private static readonly string xmlAttr_Tags_Item = StringPool.ReadPooledString(24497);
        private static readonly string ele_Group = StringPool.ReadPooledString(53529);
        private static readonly string ele_Conditions = StringPool.ReadPooledString(23292);
        private static readonly string ele_SharedConditions = "shared-conditions";
        private static readonly string ele_ConditionsShared = StringPool.ReadPooledString(53583);
        private static readonly string ele_VersionDepends = "versionDepends";
        private static readonly string ele_Visiteds = "visiteds";
        private static readonly string ele_Visiteds_Item = StringPool.ReadPooledString(53678);

        private static readonly string xmlAttr_Name = StringPool.ReadPooledString(21532);
        private static readonly string xmlAttr_DisplayPostion = StringPool.ReadPooledString(51468);
        private static readonly string c_SPECIAL_ABS = StringPool.ReadPooledString(52858);

        /// <summary>
        /// A root whose formatVersion is above this value is rejected by both root readers.
        /// </summary>
        public readonly static int MaxSupportedVersion = 2;

        /// <summary>
        /// The larger of the file debug level and the application log level. For example,
        /// DebugLevel -1 with LogLevel 2 gives 2, and DebugLevel 3 with LogLevel 1 gives 3.
        /// </summary>
        int EffectiveDebugLevel
        {
            get
            {
                if (DebugLevel > MainApplication.LogLevel)
                {
                    return DebugLevel;
                }

                return MainApplication.LogLevel;
            }
        }

        /// <summary>
        /// Adds one file's text to AllContents and stores a name/hash pair and a hash/content pair.
        /// Any exception is logged and swallowed, so a failed read leaves that file out of the
        /// hashes.
        /// </summary>
        private void RecordFileContent(string sFilePath)
        {
            try
            {
                // The file is read separately from XmlDocument.Load, so the hashed text is the raw
                // file as stored on disk.
                string content = File.ReadAllText(sFilePath);
                AllContents += content;
                string sFileHash = Util.Cyan.CyanApplication.CalculateMd5Hash(content);
                string sBaseName = sFilePath;
                int i = sBaseName.IndexOf("NTFI", StringComparison.CurrentCultureIgnoreCase);

                if (i >= 0)
                {
                    sBaseName = sBaseName.Substring(i+1);
                }

                FunctionHashPair<string, string> nameHash = new FunctionHashPair<string, string>(sBaseName, sFileHash);
                _fileHashes.Add(nameHash);

                HashXmlPair<string, string> hashContent = new HashXmlPair<string, string>(sFileHash, content);
                _fileContents.Add(hashContent);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Passes the same factor to every notification, trigger and shared-setting tracker; each
        /// constructor calls it once, at the end.
        /// </summary>
        private void ApplyTestTimeFactor(int factor)
        {
            foreach (NotificationInfo notifInfo in _notifications)
            {
                notifInfo.TEST_FasterTime(factor);
            }

            foreach (IdleCondition trigger in _triggers)
            {
                trigger.ApplyScaling(factor);
            }

            foreach (var kvp in EventTimers)
            {
                kvp.Value.ApplyDecay(factor);
            }
        }

        /// <summary>
        /// Joins with commas and no spaces; for example, [3, 5, 8] gives "3,5,8", and an empty
        /// array gives an empty string.
        /// </summary>
        public static string JoinValues(long[] values)
        {
            string result = string.Empty;
            int count = 0;

            foreach (long value in values)
            {
                if (count > 0)
                {
                    result += ',';
                }

                result += value;
                count++;
            }

            return result;
        }

        /// <summary>
        /// Same join as the long overload; for example, [5, 10] gives "5,10".
        /// </summary>
        public static string JoinValues(int[] values)
        {
            string result = string.Empty;
            int count = 0;

            foreach (int value in values)
            {
                if (count > 0)
                {
                    result += ',';
                }

                result += value;
                count++;
            }

            return result;
        }

        /// <summary>
        /// Items are added as they are, so an item containing a comma cannot be told apart from two
        /// items in the result.
        /// </summary>
        public static string JoinValues(string[] values)
        {
            string result = string.Empty;
            int count = 0;

            foreach (string value in values)
            {
                if (count > 0)
                {
                    result += ',';
                }

                result += value;
                count++;
            }

            return result;
        }

        /// <summary>
        /// Only XML comment nodes count; each one is logged at debug level before the caller skips
        /// it.
        /// </summary>
        private static bool IsComment(XmlNode xmlNode)
        {
            if (xmlNode.NodeType == System.Xml.XmlNodeType.Comment)
            {
                Log.Debug("XmlNotifGenerator._testNode: Comment: {0}", xmlNode.InnerText);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A path without the special prefix, or any path when no root file is known, is returned
        /// unchanged. Otherwise the first character is dropped and the root file's directory is put
        /// in front, with no separator added.
        /// </summary>
        string ResolveFromRootDirectory(string f)
        {
            if (!f.StartsWith(c_SPECIAL_ABS))
            {
                return f;
            }

            if (string.IsNullOrWhiteSpace(_filePath))
            {
                return f;
            }

            string s = Path.GetDirectoryName(_filePath);

            return s + f.Remove(0, 1);
        }

        /// <summary>
        /// Returns null for a single value and puts it in firstValue. For a comma list, it returns
        /// every parsed value and puts the first in firstValue.
        /// </summary>
        long[] ParseDurationList(string text, out long firstValue)
        {
            // Maybe just single element, not "array"...
            string[] sArray = text.Split(',');

            // For example, "30m" gives firstValue 1800 and a null array, while "1h,2h" gives
            // [3600, 7200] with firstValue 3600. A trailing comma, as in "5s,", adds an empty item
            // that makes ParseDuration throw.
            if (sArray.Length == 1)
            {
                firstValue = ParseDuration(sArray[0]);
                return null;
            }

            long[] result = new long[sArray.Length];

            int i = 0;
            foreach (string s in sArray)
            {
                result[i] = ParseDuration(s);
                ++i;
            }

            firstValue = result[0];
            return result;
        }

        /// <summary>
        /// The text is lower-cased, and the first unit letter found anywhere in it, checked in the
        /// order s, m, h, d, is removed before parsing. For example, "90S" gives 90, "2h" gives
        /// 7200, "1d" gives 86400 and a bare "45" gives 45. Parse errors are logged and rethrown.
        /// </summary>
        public static int ParseDuration(string nodeInnerText)
        {
            try
            {
                string innerTextLow = nodeInnerText.ToLower();

                if (innerTextLow.Contains("s"))
                {
                    return int.Parse(innerTextLow.Replace("s", ""));
                }
                else if (innerTextLow.Contains("m"))
                {
                    return int.Parse(innerTextLow.Replace("m", "")) * 60;
                }
                else if (innerTextLow.Contains("h"))
                {
                    return int.Parse(innerTextLow.Replace("h", "")) * 60 * 60;
                }
                else if (innerTextLow.Contains("d"))
                {
                    return int.Parse(innerTextLow.Replace("d", "")) * 60 * 60 * 24;
                }

                return int.Parse(innerTextLow);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Units are powers of 1024, checked in the order k, m, g: "4k" gives 4096, "2m" gives
        /// 2097152 and "1g" gives 1073741824. A bare number is taken as bytes.
        /// </summary>
        public static ulong ParseSize(string nodeInnerText)
        {
            try
            {
                string innerTextLow = nodeInnerText.ToLower();

                if (innerTextLow.Contains("k"))
                {
                    return ulong.Parse(innerTextLow.Replace("k", "")) * 1024;
                }
                else if (innerTextLow.Contains("m"))
                {
                    return ulong.Parse(innerTextLow.Replace("m", "")) * 1024 * 1024;
                }
                else if (innerTextLow.Contains("g"))
                {
                    return ulong.Parse(innerTextLow.Replace("g", "")) * 1024 * 1024 * 1024;
                }

                return ulong.Parse(innerTextLow);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Records and loads one chained file and pushes it on the stack with its path. Only its
        /// root attributes and visit lists are read now; its content is processed later by
        /// ProcessNestedNotifs.
        /// </summary>
        private string LoadChainedFile(string filePath, ref List<Tuple<XmlNode, string>> stackOfNesteds)
        {
            Log.Info(string.Format("LoadNotifContentAndProcess: Next: {0}", filePath));

            RecordFileContent(filePath);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(filePath);

            stackOfNesteds.Add(new Tuple<XmlNode, string>( xmlDoc.DocumentElement, filePath ) );

            // Saved so that a chained file cannot lower the test factor or debug level. For
            // example, a DebugLevel of 3 from the root stays 3 even when a chained file sets
            // debugLev to 1.
            int iOldTestTimeFactor = TestTimeFactor;
            int iOldDebugLevel = DebugLevel;

            string sNextFile = ProcessRootElement(xmlDoc.DocumentElement);

            if (iOldTestTimeFactor > TestTimeFactor)
            {
                TestTimeFactor = iOldTestTimeFactor;
            }

            if (iOldDebugLevel > DebugLevel)
            {
                DebugLevel = iOldDebugLevel;
            }

            return sNextFile;
        }

        /// <summary>
        /// Reads the root's attributes, follows the chain of conditionsFile references, and then
        /// processes the body of every file in reverse load order before applying URL parameters.
        /// </summary>
        private void ProcessNestedNotifs(XmlNode eleRoot)
        {
            // The node may be moved to its next sibling here, and the moved node is what gets
            // processed and pushed on the stack.
            _checkNode(ref eleRoot);

            string sNextFile = ProcessRootElement(eleRoot);

            if (!string.IsNullOrEmpty(sNextFile))
            {
                List<Tuple<XmlNode, string>> stackOfNesteds = new List<Tuple<XmlNode, string>>();
                // The root entry carries _filePath as its group context; even an empty path is
                // non-null, so overrides in the root still apply.
                stackOfNesteds.Add(new Tuple<XmlNode, string>(eleRoot, _filePath));

                sNextFile = LoadChainedFile(sNextFile, ref stackOfNesteds);

                int cntSafeGuard = 0;
                while (!string.IsNullOrEmpty(sNextFile))
                {
                    Log.Info(string.Format("InitNotifFile: Processing nested file: {0}", sNextFile));
                    sNextFile = LoadChainedFile(sNextFile, ref stackOfNesteds);

                    // Guards against files that name each other in a cycle: the loop throws once
                    // it has loaded its 52nd file.
                    if (cntSafeGuard++ > 50) { throw new Exception("InitNotifFile: Probably reference recursion"); }
                }

                // The last file loaded is processed first with a null context, so its
                // notifications are always added plainly and duplicate names throw.
                Tuple<XmlNode, string> t = stackOfNesteds.Last();
                XmlNode r = t.Item1;
                stackOfNesteds.RemoveAt(stackOfNesteds.Count - 1);

                _processContent(r, null);

                // Earlier files, ending with the root, are processed after it with their path as
                // context. A notification with Override 1 there changes the one already added
                // under the same name, so files nearer the root take precedence.
                while (stackOfNesteds.Count > 0)
                {
                    t = stackOfNesteds.Last();
                    r = t.Item1;
                    stackOfNesteds.RemoveAt(stackOfNesteds.Count - 1);

                    _processContent(r, t.Item2);
                }
            }
            else
            {
                // A single file is processed with a null context, so Override is never honored and
                // duplicate names throw.
                _processContent(eleRoot, null);
            }

            // Once we've added specs from nested...
            NoContentUrlParamsWModify_AddContentUrlChecks();
        }

        // This must be done after all Nested(s)...
        private void NoContentUrlParamsWModify_AddContentUrlChecks()
        {
            foreach (NotificationInfo ntfi in _notifications)
            {
                if (!string.IsNullOrEmpty(ntfi.UrlParams))
                {
                    if (string.IsNullOrEmpty(ntfi.ContentUrl))
                    {
                        throw new Exception(string.Format("XmlNotifGenerato: NotificationInfo '{0}' has no content url, but has url parameters specification which must modify it: '{1}'.", ntfi.Name, ntfi.UrlParams));
                    }

                    if (ntfi.ContentUrl.IndexOf('?') == -1)
                    {
                        ntfi.ContentUrl = ntfi.ContentUrl + "?" + ntfi.UrlParams;
                    }
                    else
                    {
                        ntfi.ContentUrl = ntfi.ContentUrl + "&" + ntfi.UrlParams;
                    }

                    if (EffectiveDebugLevel > 2)
                    {
                        Log.Info(string.Format("XmlNotifGenerator: NotificationInfo appended by UrlParams '{0}': {1}", ntfi.UrlParams, ntfi.ContentUrl));
                    }
                }
            }
        }

        /// <summary>
        /// Child elements are dispatched by case-insensitive local name, in document order, so
        /// shared conditions must appear before the groups that use them. The visit and version
        /// lists were already read by ProcessRootElement and are skipped here. Any other
        /// element throws.
        /// </summary>
        private void _processContent(XmlNode xmlRoot, string sGroupContext)
        {
            foreach (XmlNode xmlNode in xmlRoot.ChildNodes)
            {
                if (IsComment(xmlNode))
                {
                    continue;
                }

                if (_isNamed(xmlNode, xmlAttr_Tags))
                {
                    // Triggers get no group context, so a trigger name repeated anywhere in the
                    // chain throws.
                    readAllTriggersContent(xmlNode);
                }
                else if (_isNamed(xmlNode, ele_Group))
                {
                    readAllNotifsContent(xmlNode, sGroupContext);
                }
                else if (_isNamed(xmlNode, ele_shared_notifSettings))
                {
                    // The last argument sets the tracker's IsEnabled: false for shared-settings,
                    // true for the subset form.
                    readAllSharedSettingsContent(xmlNode, sGroupContext, false);
                }
                else if (_isNamed(xmlNode, ele_shared_notif_subsettings))
                {
                    readAllSharedSettingsContent(xmlNode, sGroupContext, true);
                }
                else if (_isNamed(xmlNode, ele_SharedConditions))
                {
                    // Because files are processed from the end of the chain back to the root,
                    // shared conditions in a chained file are already registered when the files
                    // nearer the root use them.
                    readAllSharedConditionsContent(xmlNode, sGroupContext);
                }
                else if (_isNamed(xmlNode, ele_Visiteds))
                {
                    continue;
                }
                else if (_isNamed(xmlNode, ele_VersionDepends))
                {
                    continue;
                }
                else
                {
                    throw new NotificationConfigurationException(xmlNode, string.Format("Unsupported subcontent '{0}'", xmlNode.LocalName));
                }
            }
        }

        /// <summary>
        /// Item names come from getItemNames, so a child that is not an item element contributes
        /// its own element name; each name is mapped to true.
        /// </summary>
        private void readVisitedContent(XmlNode eleNoVisitedRoot, Dictionary<string, bool> hmVisitedTarget)
        {
            string[] arrNoVisitNotifsNames = getItemNames(eleNoVisitedRoot, ele_Visiteds_Item).ToArray();

            foreach (string sNotifName in arrNoVisitNotifsNames)
            {
                Log.Info(string.Format("visited: {0}", sNotifName));

                hmVisitedTarget[sNotifName] = true;
            }
        }

        /// <summary>
        /// The node's name must equal the root name exactly, or equal the one accepted leading
        /// name, in which case the reference moves to the next sibling; any other name throws
        /// ArgumentException.
        /// </summary>
        private void _checkNode(ref XmlNode xmlNode)
        {
            string sLocalName = xmlNode.LocalName;

            if (sLocalName == ele_Root)
            {
                return;
            }

            if (sLocalName == StringPool.ReadPooledString(47677))
            {
                xmlNode = xmlNode.NextSibling;
                return;
            }

            throw new ArgumentException(StringPool.ReadPooledString(47684));
        }

        /// <summary>
        /// Validates the root's versions and collects its group value, returning the raw
        /// conditionsFile value. Unlike ProcessRootElement, it reads no other settings and no child
        /// elements.
        /// </summary>
        private string ReadRootAttributes(XmlNode xmlAll)
        {
            _checkNode(ref xmlAll);

            _checkNode(xmlAll, ele_Root, StringPool.ReadPooledString(47719));

            Util.Check.OperationValid(xmlAll.NodeType == System.Xml.XmlNodeType.Element);

            XmlAttributeCollection attrs = xmlAll.Attributes;

            // The formatVersion and version attributes must both be present, because .Value is
            // read on the lookup result without a null check.
            XmlAttribute nodeFormatVersion = attrs["formatVersion"];
            int iFileFormatVersion = int.Parse(nodeFormatVersion.Value);
            if (iFileFormatVersion > MaxSupportedVersion)
            {
                throw new NotificationConfigurationException(string.Format("FormatVersion {0} not supported, maximum supported is: {1}", iFileFormatVersion, MaxSupportedVersion));
            }

            XmlAttribute nodeVersion = attrs["version"];
            int iVersionLocal = int.Parse(nodeVersion.Value);
            // On this constructor path _version is still 0, so only a negative version is rejected
            // here.
            if (iVersionLocal < _version)
            {
                throw new NotificationConfigurationException(string.Format("Bad version number: {0}, can't be lower than: {1}", iVersionLocal, _version));
            }
            _version = iVersionLocal;
            XmlAttribute nodeGroup = attrs[xmlAttr_Group];
            if (nodeGroup != null)
            {
                // Blank group values are ignored. For example, with ExtraNotes "beta" and group
                // "qa", the result is "beta,qa".
                if (!string.IsNullOrWhiteSpace(nodeGroup.Value))
                {
                    if (!string.IsNullOrWhiteSpace(ExtraNotes))
                    {
                        ExtraNotes = ExtraNotes + ',' + nodeGroup.Value;
                    }
                    else
                    {
                        ExtraNotes = nodeGroup.Value;
                    }
                }
            }

            XmlAttribute nodeConditionsFile = attrs[xmlAttr_ConditionsFile];
            if (nodeConditionsFile != null)
            {
                // Returned as written, without path resolution, unlike the combined path that
                // ProcessRootElement returns.
                return nodeConditionsFile.Value;
            }

            return null;
        }

        // Returns next file to be loaded...
        private string ProcessRootElement(XmlNode xmlAll)
        {
            _checkNode(ref xmlAll);

            _checkNode(xmlAll, ele_Root, StringPool.ReadPooledString(47719));

            Util.Check.OperationValid(xmlAll.NodeType == System.Xml.XmlNodeType.Element);

            XmlAttributeCollection attrs = xmlAll.Attributes;

            XmlAttribute nodeFormatVersion = attrs["formatVersion"];
            int iFileFormatVersion = int.Parse(nodeFormatVersion.Value);

            if (iFileFormatVersion > MaxSupportedVersion)
            {
                throw new NotificationConfigurationException(string.Format("FormatVersion {0} not supported, maximum supported is: {1}", iFileFormatVersion, MaxSupportedVersion));
            }

            // Logs the file's format version next to the highest supported one.
            Log.Info("INFO: File format version: {0}, max. supported: {1}", iFileFormatVersion, MaxSupportedVersion);

            XmlAttribute nodeVersion = attrs["version"];
            int iVersionLocal = int.Parse(nodeVersion.Value);

            if (iVersionLocal < _version)
            {
                throw new NotificationConfigurationException(string.Format("Bad version number: {0}, can't be lower than: {1}", iVersionLocal, _version));
            }

            _version = iVersionLocal;

            XmlAttribute nodeTestTime = attrs[xmlAttr_TestTime];

            if (nodeTestTime != null)
            {
                int iTestTime;
                // A value that does not parse gives 0 and is ignored, so the previous factor
                // stays.
                int.TryParse(nodeTestTime.Value, out iTestTime);

                if (iTestTime != 0)
                {
                    TestTimeFactor = iTestTime;
                    Log.Info(string.Format(StringPool.ReadPooledString(48175), iTestTime));
                }
            }

            XmlAttribute nodeDebugLev = attrs[xmlAttr_DebugLev];

            if (nodeDebugLev != null)
            {
                // Parsing straight into the field means an unparsable value sets DebugLevel to 0;
                // for a chained file, LoadChainedFile then restores any higher earlier level.
                int.TryParse(nodeDebugLev.Value, out DebugLevel);

                if (DebugLevel != 0)
                {
                    Log.Info(string.Format("Notif config debugLev set to {0}", DebugLevel));
                }
            }

            XmlAttribute nodeMinuteRepeat = attrs[xmlAttr_MinuteRepeat];

            if (nodeMinuteRepeat != null)
            {
                int iMinuteRepeat;
                int.TryParse(nodeMinuteRepeat.Value, out iMinuteRepeat);

                // Only raises the stored value; for example, a stored 30 stays 30 when a later
                // file says 10.
                if (iMinuteRepeat > MaxRevision)
                {
                    MaxRevision = iMinuteRepeat;
                    Log.Info(string.Format("Notif config minuteRepeat set to {0}", MaxRevision));
                }
            }

            XmlAttribute nodeMinuteReboot = attrs["minuteReboot"];

            if (nodeMinuteReboot != null)
            {
                int iMinuteReboot;
                int.TryParse(nodeMinuteReboot.Value, out iMinuteReboot);

                if (iMinuteReboot > MaxDisplayCount)
                {
                    MaxDisplayCount = iMinuteReboot;
                    Log.Info(string.Format("Notif config minuteReboot set to {0}", MaxDisplayCount));
                }
            }

            XmlAttribute nodeViewUpdates = attrs["minuteViewUpdates"];

            if (nodeViewUpdates != null)
            {
                int minuteViewUpdates;
                int.TryParse(nodeViewUpdates.Value, out minuteViewUpdates);

                if (minuteViewUpdates > MaxRetryCount)
                {
                    MaxRetryCount = minuteViewUpdates;
                    Log.Info(string.Format("Notif config minuteViewUpdates set to {0}", MaxRetryCount));
                }
            }

            XmlAttribute nodeSnooze = attrs[xmlAttr_Snooze];

            if (nodeSnooze != null)
            {
                // For example, "5,10,60" gives [5, 10, 60]. Any item that is not an integer,
                // including an empty item left by a trailing comma, throws.
                string[] sSnoozeArr = nodeSnooze.Value.Split(',');
                SnoozeMinutes = new int[sSnoozeArr.Length];

                for (int iSnooze = 0; iSnooze < sSnoozeArr.Length; ++iSnooze)
                {
                    SnoozeMinutes[iSnooze] = int.Parse(sSnoozeArr[iSnooze]);
                }
            }

            string sNextFile = null;

            XmlAttribute nodeConditionsFile = attrs[xmlAttr_ConditionsFile];

            if (nodeConditionsFile != null)
            {
                // The path is resolved against the directory of the root file (_filePath), not the
                // directory of the file that names it, since _filePath is not changed while the
                // chain loads; without a root file, against the current directory.
                string sBaseDir = string.IsNullOrEmpty(_filePath) ? string.Empty : Path.GetDirectoryName(_filePath);
                // Path.Combine returns the attribute value unchanged when it is rooted or when the
                // base directory is empty.
                sNextFile = Path.Combine(sBaseDir, nodeConditionsFile.Value);
            }

            // Only the visit and version lists are read here; every other child element waits for
            // _processContent.
            foreach (XmlNode xmlNode in xmlAll.ChildNodes)
            {
                if (IsComment(xmlNode))
                {
                    continue;
                }

                if (_isNamed(xmlNode, ele_Visiteds))
                {
                    readVisitedContent(xmlNode, _hmVisitList);
                }
                else if (_isNamed(xmlNode, ele_VersionDepends))
                {
                    readVisitedContent(xmlNode, _hmVersionDependentList);
                }
            }

            return sNextFile;
        }

        /// <summary>
        /// Each child becomes a shared condition keyed by its Id. A second condition with the same
        /// Id anywhere in the chain throws, and failures are logged with the element name and
        /// rethrown.
        /// </summary>
        private void readAllSharedConditionsContent(XmlNode xmlRoot, string sGroupContext)
        {
            _checkNode(xmlRoot, ele_SharedConditions, StringPool.ReadPooledString(50012));

            foreach (XmlNode xmlNode in xmlRoot.ChildNodes)
            {
                if (IsComment(xmlNode))
                {
                    continue;
                }

                try
                {
                    Condition ceCur = _parseSharedCondition(xmlNode);

                    if (_sharedConditions.ContainsKey(ceCur.Id))
                    {
                        string err = string.Format("ERROR: Shared condition '{0}' encountered twice", ceCur.Id);
                        throw new NotificationConfigurationException(err);
                    }

                    _sharedConditions[ceCur.Id] = ceCur;
                }
                catch (Exception ex)
                {
                    Log.Warn(string.Format("XmlNotifGenerator: parsing state {0}", xmlNode.Name), ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Each child needs a name attribute and becomes a tracker, whose Load is called before it
        /// is stored in EventTimers under that name. Only one child element name sets values; other
        /// child elements are ignored.
        /// </summary>
        private void readAllSharedSettingsContent(XmlNode xmlRoot, string sGroupContext, bool bIsEnabled)
        {
            foreach (XmlNode xmlNode in xmlRoot.ChildNodes)
            {
                if (IsComment(xmlNode))
                {
                    continue;
                }

                try
                {
                    XmlAttributeCollection attrCol = xmlNode.Attributes;
                    XmlAttribute xmlNamAttr = attrCol[xmlAttr_Name];

                    if (xmlNamAttr == null)
                    {
                        throw new NotificationConfigurationException(xmlNode, StringPool.ReadPooledString(49320));
                    }

                    DecayTracker trackerCur = new DecayTracker();
                    trackerCur.KeySuffix = xmlNamAttr.Value;
                    trackerCur.IsEnabled = bIsEnabled;

                    foreach (XmlNode xmlVal in xmlNode.ChildNodes)
                    {
                        if (IsComment(xmlVal))
                        {
                            continue;
                        }

                        try
                        {
                            if (xmlVal.LocalName == StringPool.ReadPooledString(49403))
                            {
                                long lCurrentValue;
                                // A single duration leaves Values null and sets CurrentValue to
                                // it; a comma list fills Values and starts CurrentValue at the
                                // first item.
                                trackerCur.Values = ParseDurationList(xmlVal.InnerText, out lCurrentValue);
                                trackerCur.CurrentValue = lCurrentValue;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warn(string.Format("readAllSharedSettingsContent: parsing shared-settings {0}", xmlVal.Name), ex);
                            throw;
                        }
                    }

                    trackerCur.Load();
                    EventTimers[trackerCur.KeySuffix] = trackerCur;
                }
                catch (Exception ex)
                {
                    Log.Warn(string.Format(StringPool.ReadPooledString(49525)), ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Maps names to trackers in the given order; a repeated name yields the same tracker
        /// twice, and an unknown name is logged and throws.
        /// </summary>
        private DecayTracker[] ResolveSharedSettings(string[] sSharedNotifSetting_Names)
        {
            List<DecayTracker> ncSharedSettings = new List<DecayTracker>();

            foreach (string sSharedSetting_Name in sSharedNotifSetting_Names)
            {
                DecayTracker res;

                if (!EventTimers.TryGetValue(sSharedSetting_Name, out res))
                {
                    string errMsg = string.Format("shared-settings: '{0}' node not found!", sSharedSetting_Name);

                    Log.Error(errMsg);

                    throw new Exception(errMsg);
                }

                ncSharedSettings.Add(res);
            }

            return ncSharedSettings.ToArray();
        }

        /// <summary>
        /// The element's local name picks the notification type in the factory, and the name
        /// attribute is required. Every other attribute and child is applied to the created object
        /// either directly or by property name.
        /// </summary>
        private NotificationInfo _parseNotificationInfo(XmlNode xmlRoot)
        {
            Util.Check.OperationValid(xmlRoot.NodeType == System.Xml.XmlNodeType.Element);

            XmlAttributeCollection attrCol = xmlRoot.Attributes;

            XmlAttribute xmlNamAttr = attrCol[xmlAttr_Name];

            if (xmlNamAttr == null)
            {
                throw new NotificationConfigurationException(xmlRoot, "Name attribute required");
            }

            NotificationInfo notifCur = _factory.CreateNotificationInfo(xmlRoot.LocalName, xmlNamAttr?.Value);

            foreach (XmlAttribute xmlAttr in attrCol)
            {
                string sAttrNam = xmlAttr.LocalName;

                if (sAttrNam == xmlAttr_Name)
                {
                    continue;
                }
                else if (sAttrNam == "inetCheck")
                {
                    // inetCheck is handled here so it gets duration units; every other attribute
                    // is converted by setPropVal into the property it names.
                    notifCur.InetCheck = ParseDuration(xmlAttr.Value);
                }
                // Now push given value in object property...
                else
                {
                    setPropVal(notifCur, sAttrNam, xmlAttr.Value);
                }
            }

            string periodSecondsCapText = null;

            foreach (XmlNode xmlChild in xmlRoot.ChildNodes)
            {
                if (IsComment(xmlChild))
                {
                    continue;
                }

                string sEleName = xmlChild.LocalName;

                // Tags are stored as a string array in the property whose name matches this
                // element's local name.
                if (_isNamed(xmlChild, xmlAttr_Tags))
                {
                    string[] arTags = getItemNames(xmlChild, xmlAttr_Tags_Item).ToArray();
                    _setArrayPropVal(notifCur, sEleName, arTags);
                }
                else if (_isNamed(xmlChild, ele_Conditions))
                {
                    IEnumerable<Condition> conds_cur = readAllConditionsContent(xmlChild, ele_Conditions);
                    // A later conditions element replaces the array set by an earlier one rather
                    // than adding to it.
                    notifCur.Conditions = conds_cur.ToArray();
                }
                else if (_isNamed(xmlChild, ele_ConditionsShared))
                {
                    IEnumerable<Condition> conds_cur = readAllConditionsContent(xmlChild, ele_ConditionsShared);
                    // The property named by the element must have the exact type Condition[], or
                    // _setArrayPropVal throws.
                    _setArrayPropVal(notifCur, sEleName, conds_cur.ToArray());
                }
                else if (_isNamed(xmlChild, ele_shared_notifSettings))
                {
                    notifCur._sharedNotifSettings_Names = getItemNames(xmlChild, ele_shared_notifSettings_Item).ToArray();
                }
                else if (_isNamed(xmlChild, ele_shared_notif_subsettings))
                {
                    notifCur._sharedNotifSettings_SubsetOnly_Names = getItemNames(xmlChild, ele_shared_notif_subsettings_Item).ToArray();
                }
                else if (sEleName == "StartDelaySeconds")
                {
                    notifCur.StartDelaySeconds = ParseDuration(xmlChild.InnerText);
                }
                else if (sEleName == "PeriodSeconds")
                {
                    notifCur.PeriodSeconds = ParseDuration(xmlChild.InnerText);
                }
                else if (sEleName == "PeriodSecondsCap")
                {
                    // The cap is kept until every child has been read, so its handling sees the
                    // notification with all other children already applied, whatever their order.
                    periodSecondsCapText = xmlChild.InnerText;
                }
                else if (sEleName == "CapAfterInstDateSeconds")
                {
                    notifCur.CapAfterInstDateSeconds = ParseDuration(xmlChild.InnerText);
                }
                else
                {
                    setPropVal(notifCur, sEleName, xmlChild.InnerText);
                }
            }

            if (periodSecondsCapText != null)
            {
                long lPeriodSecondsCap;
                notifCur.PeriodSecondsCap_arr = ParseDurationList(periodSecondsCapText, out lPeriodSecondsCap);
                notifCur.PeriodSecondsCap = lPeriodSecondsCap;

                // InitCur_PeriodSecondsCap runs only for a comma list, and only when
                // Get_IsCapAfter returns true.
                if (notifCur.PeriodSecondsCap_arr != null)
                {
                    if (notifCur.Get_IsCapAfter())
                    {
                        notifCur.InitCur_PeriodSecondsCap();
                    }
                }
            }

            return notifCur;
        }

        /// <summary>
        /// The group element must have the expected name. Each child is parsed before the visit
        /// filter is checked, so a filtered-out notification with bad content still throws.
        /// </summary>
        private void readAllNotifsContent(XmlNode xmlRoot, string sGroupContext)
        {
            _checkNode(xmlRoot, ele_Group, StringPool.ReadPooledString(49097));

            foreach (XmlNode xmlNode in xmlRoot.ChildNodes)
            {
                if (IsComment(xmlNode))
                {
                    continue;
                }

                try
                {
                    NotificationInfo notifCur = _parseNotificationInfo(xmlNode);

                    if (_hmVisitList.Count > 0)
                    {
                        // If (Only One Type) - pass through any others...
                        if (!_hmVisitList.ContainsKey(notifCur.Name))
                        {
                            Log.Info(string.Format("XmlNotifGenerator: WARNING: {0} not in names", notifCur.Name));
                            continue;
                        }
                    }

                    // Override counts only when the value is 1 and the content comes from a file
                    // other than the last one in the chain.
                    if (sGroupContext != null && notifCur.Override == 1)
                    {
                        _replaceNotificationInfo(notifCur, xmlNode, sGroupContext);
                    }
                    else
                    {
                        _addNotificationInfo(notifCur);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(string.Format("XmlNotifGenerator: parsing notification {0}", xmlNode.Name), ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Every child of the element becomes a trigger; failures are logged with the child's name
        /// and rethrown.
        /// </summary>
        private void readAllTriggersContent(XmlNode xmlRoot)
        {
            _checkNode(xmlRoot, xmlAttr_Tags, StringPool.ReadPooledString(50354));

            foreach (XmlNode xmlNode in xmlRoot.ChildNodes)
            {
                if (IsComment(xmlNode))
                {
                    continue;
                }

                try
                {
                    IdleCondition triggerCur = _parseTrigger(xmlNode);
                    _addTrigger(triggerCur);
                }
                catch (Exception ex)
                {
                    Log.Warn(string.Format(StringPool.ReadPooledString(50425), xmlNode.Name), ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// A trigger must have a name, and its only allowed children are conditions elements, whose
        /// conditions are merged into one list in document order before the factory creates the
        /// trigger.
        /// </summary>
        private IdleCondition _parseTrigger(XmlNode xmlRoot)
        {
            Util.Check.OperationValid(xmlRoot.NodeType == System.Xml.XmlNodeType.Element);

            XmlAttributeCollection attrCol = xmlRoot.Attributes;

            XmlAttribute xmlNamAttr = attrCol[xmlAttr_Name];

            if (xmlNamAttr == null)
            {
                throw new NotificationConfigurationException(xmlRoot, StringPool.ReadPooledString(50516));
            }

            List<Condition> conds = new List<Condition>();

            foreach (XmlNode xmlChild in xmlRoot.ChildNodes)
            {
                if (IsComment(xmlChild))
                {
                    continue;
                }

                if (!_isNamed(xmlChild, ele_Conditions))
                {
                    throw new NotificationConfigurationException(xmlRoot, string.Format(StringPool.ReadPooledString(50575), xmlChild.LocalName));
                }

                IEnumerable<Condition> conds_cur = readAllConditionsContent(xmlChild, ele_Conditions);
                conds.AddRange(conds_cur);
            }

            IdleCondition triggerCur = _factory.CreateTrigger(xmlRoot.LocalName, xmlNamAttr.Value, conds);

            foreach (XmlAttribute xmlAttr in attrCol)
            {
                if (xmlAttr.LocalName == xmlAttr_Name)
                {
                    continue;
                }

                if (xmlAttr.LocalName == StringPool.ReadPooledString(50664))
                {
                    AppEvent_KeyId eventKey;

                    // Enum.TryParse is case-sensitive here, and it also accepts numeric text even
                    // when that number is not a defined member.
                    if (!Enum.TryParse<AppEvent_KeyId>(xmlAttr.Value, out eventKey))
                    {
                        throw new NotificationConfigurationException(xmlRoot, StringPool.ReadPooledString(50689) + xmlAttr.Value);
                    }

                    triggerCur.EventKey = eventKey;
                    triggerCur.JsonAppEvent = xmlAttr.Value;
                }
                else if (xmlAttr.Name == StringPool.ReadPooledString(50746))
                {
                    triggerCur.UserIdleTimeSeconds = ParseDuration(xmlAttr.Value);
                }
                else
                {
                    // IsMatch gets the first chance at an attribute; one it does not accept must
                    // name a public property of the trigger.
                    if (triggerCur.IsMatch(xmlAttr.Name, xmlAttr.Value))
                    {
                        continue;
                    }

                    setPropVal(triggerCur, xmlAttr.Name, xmlAttr.Value);
                }
            }

            return triggerCur;
        }

        /// <summary>
        /// Every child that is not a comment becomes a condition, in document order; the container
        /// must have the given name.
        /// </summary>
        private IEnumerable<Condition> readAllConditionsContent(XmlNode xmlRoot, string sEleName)
        {
            _checkNode(xmlRoot, sEleName, StringPool.ReadPooledString(50785));

            List<Condition> conds = new List<Condition>();

            foreach (XmlNode xmlNode in xmlRoot.ChildNodes)
            {
                if (IsComment(xmlNode))
                {
                    continue;
                }

                Condition condCur = _parseConditionFlat(xmlNode);
                conds.Add(condCur);
            }

            return conds;
        }

        /// <summary>
        /// A shared condition requires a name; the factory picks its type from the element name,
        /// and every other attribute sets a property on it.
        /// </summary>
        private Condition _parseSharedCondition(XmlNode xmlRoot)
        {
            Util.Check.OperationValid(xmlRoot.NodeType == System.Xml.XmlNodeType.Element);

            XmlAttributeCollection attrCol = xmlRoot.Attributes;

            XmlAttribute xmlNamAttr = attrCol[xmlAttr_Name];

            if (xmlNamAttr == null)
            {
                throw new NotificationConfigurationException(xmlRoot, StringPool.ReadPooledString(50287));
            }

            string sEleName = xmlRoot.LocalName;
            Condition condCur = _factory.CreateCondition(sEleName, xmlNamAttr.Value);

            foreach (XmlAttribute xmlAttr in attrCol)
            {
                if (xmlAttr.LocalName == xmlAttr_Name)
                {
                    continue;
                }

                setPropVal(condCur, xmlAttr.Name, xmlAttr.Value);
            }

            return condCur;
        }

        private Condition _parseConditionFlat(XmlNode xmlRoot)
        {
            Util.Check.OperationValid(xmlRoot.NodeType == System.Xml.XmlNodeType.Element);

            XmlAttributeCollection attrCol = xmlRoot.Attributes;

            XmlAttribute xmlNamAttr = attrCol[xmlAttr_Name];

            string sEleName = xmlRoot.LocalName;
            // Without a name attribute, the element name also serves as the condition name.
            string sCondName = xmlNamAttr != null ? xmlNamAttr.Value : sEleName;

            Condition condCur;

            // A matching shared condition is returned as the same object, so the attributes set
            // below change it for every notification and trigger that uses it.
            if (_sharedConditions.ContainsKey(sCondName))
            {
                condCur = _sharedConditions[sCondName];
            }
            else
            {
                condCur = _factory.CreateCondition(sEleName, sCondName);
            }

            foreach (XmlAttribute xmlAttr in attrCol)
            {
                if (xmlAttr.LocalName == xmlAttr_Name)
                {
                    continue;
                }

                setPropVal(condCur, xmlAttr.Name, xmlAttr.Value);
            }

            return condCur;
        }

        /// <summary>
        /// Returns one entry per child that is not a comment. An item element gives its text, or
        /// else its name attribute, and throws if both are blank; any other child gives its own
        /// element name. For example, an item with text A followed by an element B yields [A, B].
        /// </summary>
        private static IEnumerable<string> getItemNames(XmlNode xmlRoot, string sItemName)
        {
            List<string> result = new List<string>();

            foreach (XmlNode xmlNode in xmlRoot.ChildNodes)
            {
                if (IsComment(xmlNode))
                {
                    continue;
                }

                Util.Check.OperationValid(xmlRoot.NodeType == System.Xml.XmlNodeType.Element);

                if (_isNamed(xmlNode, sItemName))
                {
                    string sAttrVal = xmlNode.InnerText;
                    if (string.IsNullOrWhiteSpace(sAttrVal))
                    {
                        XmlAttribute xmlNamAttr = xmlNode.Attributes[xmlAttr_Name];
                        sAttrVal = xmlNamAttr != null ? xmlNamAttr.Value : null;
                    }

                    if (string.IsNullOrWhiteSpace(sAttrVal))
                    {
                        throw new NotificationConfigurationException(xmlNode, "Value not defined");
                    }

                    result.Add(sAttrVal);
                    continue;
                }

                result.Add(xmlNode.LocalName);
            }

            return result;
        }

        private void _addTrigger(IdleCondition triggerCur)
        {
            // Names are compared case-insensitively by a linear scan over every trigger already
            // added.
            if (_triggers.FirstOrDefault(t => string.Compare(t.Name, triggerCur.Name, StringComparison.OrdinalIgnoreCase) == 0) != null)
            {
                throw new NotificationConfigurationException(string.Format(StringPool.ReadPooledString(50911), triggerCur.Name));
            }

            _triggers.Add(triggerCur);
        }

        private void _addNotificationInfo(NotificationInfo notifCur)
        {
            // The repeat check ignores case, unlike the visit-list filter, which is
            // case-sensitive.
            if (_notifications.FirstOrDefault(n => string.Compare(n.Name, notifCur.Name, StringComparison.OrdinalIgnoreCase) == 0) != null)
            {
                throw new NotificationConfigurationException(string.Format(StringPool.ReadPooledString(50994), notifCur.Name));
            }

            _notifications.Add(notifCur);
        }

        /// <summary>
        /// Copies only selected fields from the new notification onto an existing one with the same
        /// name: a non-empty ContentUrl or UrlParams, a non-zero Width or Height, and
        /// DisplayPosition when that child element is present. Everything else in the new
        /// notification is discarded.
        /// </summary>
        private void _replaceNotificationInfo(
            NotificationInfo notifCur,
            XmlNode xmlNode,
            string sGroupContext)
        {
            NotificationInfo notifOld = _notifications.FirstOrDefault(n => string.Compare(n.Name, notifCur.Name, StringComparison.OrdinalIgnoreCase) == 0);

            if (notifOld != null)
            {
                if (EffectiveDebugLevel > 1)
                {
                    Log.Info(string.Format("_replaceNotificationInfo: INFO: Notification '{0}' is replaced.", notifCur.Name, sGroupContext));
                }

                if (!string.IsNullOrEmpty(notifCur.ContentUrl))
                {
                    if (EffectiveDebugLevel > 1)
                    {
                        Log.Info(string.Format("_replaceNotificationInfo: Override old '{0}' content by new '{1}'", notifOld.ContentUrl, notifCur.ContentUrl));
                    }

                    notifOld.ContentUrl = notifCur.ContentUrl;
                }

                if (!string.IsNullOrEmpty(notifCur.UrlParams))
                {
                    if (EffectiveDebugLevel > 1)
                    {
                        Log.Info(string.Format("_replaceNotificationInfo: Override old '{0}' UrlParams by new '{1}'", notifOld.UrlParams, notifCur.UrlParams));
                    }

                    notifOld.UrlParams = notifCur.UrlParams;
                }

                if (notifCur.Width != 0)
                {
                    if (EffectiveDebugLevel > 1)
                    {
                        Log.Info(string.Format("_replaceNotificationInfo: Override old '{0}' Width by new '{1}'", notifOld.Width, notifCur.Width));
                    }

                    notifOld.Width = notifCur.Width;
                }

                if (notifCur.Height != 0)
                {
                    if (EffectiveDebugLevel > 1)
                    {
                        Log.Info(string.Format("_replaceNotificationInfo: Override old '{0}' Height by new '{1}'", notifOld.Height, notifCur.Height));
                    }

                    notifOld.Height = notifCur.Height;
                }

                // Presence of the child element decides this, because a position value alone
                // cannot show whether the override file set it.
                XmlNode xmlDP = _getChildNodeOfInfoNode(xmlNode, xmlAttr_DisplayPostion);

                if (xmlDP != null)
                {
                    if (EffectiveDebugLevel > 1)
                    {
                        Log.Info(string.Format("_replaceNotificationInfo: INFO: Display position '{0}' is replaced by '{1}'", notifOld.DisplayPosition, notifCur.DisplayPosition));
                    }

                    notifOld.DisplayPosition = notifCur.DisplayPosition;
                }
            }
            else
            {
                if (DebugLevel > 1 || MainApplication.LogLevel > 1)
                {
                    Log.Info(string.Format(StringPool.ReadPooledString(51582), notifCur.Name));
                }

                // With no existing entry of that name, the new notification is added as is; names
                // stay unique because the same comparison just found no match.
                _notifications.Add(notifCur);
            }
        }

        /// <summary>
        /// Matches the child's qualified Name exactly, so case matters, and returns the first match
        /// or null.
        /// </summary>
        private XmlNode _getChildNodeOfInfoNode(XmlNode notifInfoNode, string childName)
        {
            XmlNodeList children = notifInfoNode.ChildNodes;

            if (children == null)
            {
                return null;
            }

            foreach (XmlNode child in children)
            {
                if (child.Name == childName)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// The name check ignores case. The message names the element found and the name that was
        /// required, prefixed by the display text when one is given.
        /// </summary>
        private static void _checkNode(XmlNode xmlNode, string elemName, string valueToDisplay = null)
        {
            if (!_isNamed(xmlNode, elemName))
            {
                string subNodeName = xmlNode.LocalName;

                if (string.IsNullOrWhiteSpace(valueToDisplay))
                {
                    throw new NotificationConfigurationException(string.Format("Element '{0}' attribute '{1}' required", subNodeName, elemName));
                }

                throw new NotificationConfigurationException(string.Format("{0} value required for node '{1}', node '{2}' required", valueToDisplay, subNodeName, elemName));
            }
        }

        /// <summary>
        /// Both names are lower-cased with the current culture before the comparison.
        /// </summary>
        private static bool _isNamed(XmlNode xmlNode, string elemName)
        {
            return xmlNode.LocalName.ToLower() == elemName.ToLower();
        }

        /// <summary>
        /// Logs every public instance property name and type of the object; the setters call it
        /// just before throwing on an unknown property name.
        /// </summary>
        public static void LogProperties(object ob)
        {
            System.Type t = ob.GetType();

            Log.Info<string>("XmlNotifGenerator: Dumping value for type: {0}", ob.GetType().Name);

            PropertyInfo[] propInfos = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo pInfo in propInfos)
            {
                Log.Info(string.Format("XmlNotifGenerator: Property Name: {0},    \tPropertyType: {1}", pInfo.Name, pInfo.PropertyType.ToString()));
            }
        }

        /// <summary>
        /// Property names match case-insensitively. Enum values go through
        /// _tryParseEnum, and other values through Convert.ChangeType with the
        /// invariant culture. For CapAfterInstDateSeconds, the converted value is replaced by the
        /// path-adjusted string.
        /// </summary>
        private void setPropVal(object cObj, string propName, string propValue)
        {
            try
            {
                PropertyInfo setPropInfo;

                bool bFound = _getPropInfo(cObj, propName, out setPropInfo);

                if (!bFound)
                {
                    LogProperties(cObj);

                    throw new NotSupportedException("Unsupported object property name in notification configuration: " + propName + " object type: " + cObj.GetType().Name);
                }

                Type setPropType = setPropInfo.PropertyType;
                Type underlyingType = Nullable.GetUnderlyingType(setPropType) ?? setPropType;

                object converted = null;

                // Enum properties are handled first; an unknown enum name throws here rather than
                // falling through to the conversion.
                bool handled = _tryParseEnum(underlyingType, propValue, out converted);

                if (!handled)
                {
                    // For a string property the text is used as is. For numbers and other types,
                    // unparsable or empty text throws and is rethrown after the failure is logged.
                    converted = Convert.ChangeType(propValue, underlyingType, CultureInfo.InvariantCulture);
                }

                // The conversion above still runs first, so the text must also convert to the
                // property's type before the resolved path replaces it.
                if (propName.Contains("CapAfterInstDateSeconds"))
                {
                    string resolvedValue = ResolveFromRootDirectory(propValue);
                    Log.Trace("XmlNotifGenerator: CapAfterInstDateSeconds hack: Set {0} value: {1} => {2}", propName, propValue, resolvedValue);
                    converted = resolvedValue;
                }

                setPropInfo.SetValue(cObj, converted, null);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("XmlNotifGenerator: DumpInfo for object: {0}, set prop: {1} value: {2} failed", cObj.GetType().Name, propName, propValue));
                throw ex;
            }
        }

        /// <summary>
        /// Assigns an already-built array. The type argument must equal the property type exactly,
        /// so a Condition[] cannot go into a property of a base or interface array type.
        /// </summary>
        private static void _setArrayPropVal<TAttrType>(object cObj, string propName, TAttrType propValue)
        {
            try
            {
                PropertyInfo setPropInfo;

                bool bFound = _getPropInfo(cObj, propName, out setPropInfo);

                if (!bFound)
                {
                    LogProperties(cObj);

                    throw new NotSupportedException("Unsupported object property name in notification configuration: " + propName + " object type: " + cObj.GetType().Name);
                }

                Type setPropType = setPropInfo.PropertyType;
                Type underlyingType = Nullable.GetUnderlyingType(setPropType) ?? setPropType;

                // If fails - expect exception
                if (typeof(TAttrType) != underlyingType)
                {
                    throw new NotificationConfigurationException("ConditionArr: Encountered wrong array type");
                }

                setPropInfo.SetValue(cObj, propValue);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("XmlNotifGenerator: DumpInfo for object: {0}, set prop: {1} value: {2} failed", cObj.GetType().Name, propName, propValue.ToString()));
                throw ex;
            }
        }

        /// <summary>
        /// Public instance properties match ignoring case; two properties whose names differ only
        /// in case make GetProperty throw.
        /// </summary>
        private static bool _getPropInfo(object cObj, string propName, out PropertyInfo propInfo)
        {
            propInfo = null;

            PropertyInfo pi;

            pi = cObj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (pi != null)
            {
                propInfo = pi;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false for non-enum types so the caller converts them another way. For enums it
        /// returns true or throws; it never returns false after checking an enum.
        /// </summary>
        private static bool _tryParseEnum(Type enumType, string valString, out object result)
        {
            if (!enumType.IsEnum)
            {
                result = null;
                return false;
            }

            if (enumType.IsDefined(typeof(FlagsAttribute), false))
            {
                // Comma separated enum:
                // If type is [Flags] attribute enum with combined values e.g.
                // What is: Bind path: { <tag name="CLI\FORCE" />, <tag name="MANUAL" /> }
                // Should be: BindPath="CLI\FORCE,MANUAL"
                ulong ulVal = 0;

                // Items are trimmed and looked up ignoring case, then their values are ORed
                // together. For example, flags A = 1 and B = 4 given as "A, B" give 5.
                foreach (string flgName in valString.Split(','))
                {
                    FieldInfo fieldInfo = enumType.GetField(flgName.Trim(), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy);

                    if (fieldInfo == null)
                    {
                        throw new NotificationConfigurationException(StringPool.ReadPooledString(52668) + valString + StringPool.ReadPooledString(52735));
                    }

                    ulVal |= Convert.ToUInt64(fieldInfo.GetValue(null), CultureInfo.InvariantCulture);
                }

                // The combined bits are converted to the enum's underlying type; a value that does
                // not fit makes Convert.ChangeType throw OverflowException.
                result = Convert.ChangeType(ulVal, Enum.GetUnderlyingType(enumType), CultureInfo.InvariantCulture);
                result = Enum.ToObject(enumType, result);
            }
            else
            {
                // Simple enum:
                FieldInfo fieldInfo = enumType.GetField(valString, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy);

                if (fieldInfo == null)
                {
                    throw new NotificationConfigurationException(StringPool.ReadPooledString(52740) + valString + StringPool.ReadPooledString(52735));
                }

                result = fieldInfo.GetValue(null);
            }

            return true;
        }
    }
}
