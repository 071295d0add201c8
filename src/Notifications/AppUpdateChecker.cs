/*
 * Checks a remote update endpoint on a background timer, downloads a newer app package into the
 * product's force-update directory, and records the server's parameters and flags there as files.
 * The timer first fires almost at once and is re-armed for 15 minutes after each run, and RunCheck
 * lets only one check run at a time. CheckForUpdate builds the request, parses the reply with
 * UpdaterParser, writes the package, version file, parameters file and flag files, then handles
 * the install type. TryForceUpdate later reads back the same version and parameters files through
 * HasDownloadedUpdate and renames the downloaded package to the forced-update name. Static fields
 * hold the last logged values and warning counts, shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using util_AppConfig;
using Util.Cyan;
using Util.Statistics;
using Util.IO;
using Util.Net;
using Util;
using Util.Services;


namespace Notifications
{
    sealed class AppUpdateChecker : UpdaterCommon
    {
        /// <summary>
        /// One-shot timer: it is created with an infinite period, and OnTimer re-arms it after each
        /// run.
        /// </summary>
        readonly Timer checkTimer;

        /// <summary>
        /// Product info captured when the constructor runs; TryGetProductInfo falls back to it when
        /// a fresh lookup returns null.
        /// </summary>
        static MainProductInfo initialProductInfo;

        /// <summary>
        /// Names of the files kept in the force-update directory, read from the string pool once
        /// per type.
        /// </summary>
        static readonly string VersionFileName = StringPool.ReadPooledString (10001);
        static readonly string ParametersFileName = StringPool.ReadPooledString (10016);
        static readonly string InstallTypeFileName = StringPool.ReadPooledString (10033);
        static readonly string DontStartAppFileName = StringPool.ReadPooledString (10054);
        static readonly string NoLaunchNowFileName = StringPool.ReadPooledString (10075);
        static readonly string AppConfigNumberFileName = StringPool.ReadPooledString (10098);
        static readonly string AppConfigContentFileName = StringPool.ReadPooledString (10119);
        static readonly string PostInstallNotificationFileName = StringPool.ReadPooledString (10144);
        static readonly string DownloadedUpdateFileName = StringPool.ReadPooledString (10173);
        static readonly string ForcedUpdateFileName = StringPool.ReadPooledString (10194);

        public AppUpdateChecker()
        {
            Log.Trace ();
            // Called before the timer exists, so later lookups have a fallback value.
            TryGetProductInfo (out initialProductInfo);

            var first_run_after_seconds = 0.01;

            checkTimer = new Timer (
                OnTimer,
                null,
                TimeSpan.FromSeconds (first_run_after_seconds),
                Timeout.InfiniteTimeSpan);
        }

        static string lastCheckUrl;
        // 3.0.8.3
        static string lastAppVersion;
        static string lastAppPath;
        // null | ...
        static string lastResponse;
        // true | false
        static bool updateQueued = false;

        /// <summary>
        /// Caps the log output: responses and parse errors share a limit of 10, connection and
        /// parse warnings have a limit of 3 each, and the counts are never reset.
        /// </summary>
        static int responseLogCount;
        static int connectionWarningCount;
        static int parseWarningCount;

        /// <summary>
        /// Set by CheckForUpdate just before a package download starts, and cleared when the
        /// running check finishes.
        /// </summary>
        public static bool IsUpdateQueued()
        {
            Log.Trace ();
            return updateQueued;
        }

        /// <summary>
        /// Returns the path of the package renamed to the forced-update name, or null when there is
        /// no product info, no usable downloaded update, the install type is not one of the two
        /// accepted pooled values, or the rename fails. Only the install-type case sets
        /// unknownInstallType, so callers can tell it apart from the other null results.
        /// </summary>
        public string TryForceUpdate(ref bool unknownInstallType, bool ignoreVersion)
        {
            Log.Trace ();

            if (!TryGetProductInfo(out var productInfo))
            {
                return null;
            }

            var currentVersion = productInfo.AppInfo.Version;
            string installType = null;
            if (!HasDownloadedUpdate(productInfo, currentVersion, ref installType, ignoreVersion))
            {
                return null;
            }

            // installType comes from the saved parameters file; a null value fails both
            // comparisons and is reported as unknown.
            if (installType != StringPool.ReadPooledString (8159)
                && installType != StringPool.ReadPooledString (8164))
            {
                unknownInstallType = true;
                return null;
            }

            var downloaded_update_file = Path.Combine (productInfo.ForceUpdateDirectory, DownloadedUpdateFileName);

            var forced_update_file = Path.Combine (productInfo.ForceUpdateDirectory, ForcedUpdateFileName);

            try
            {
                // File.Move fails if the target already exists, so an older forced file is removed
                // first.
                if (File.Exists (forced_update_file))
                {
                    File.Delete (forced_update_file);
                }

                File.Move (downloaded_update_file, forced_update_file);
            }
            catch (Exception ex)
            {
                Log.Error (ex);
                return null;
            }

            return forced_update_file;
        }

        /// <summary>
        /// Count of callers inside RunCheck; shared by every instance.
        /// </summary>
        static int runningChecks = 0;

        public void RunCheck()
        {
            // Only the caller that raises the count from 0 to 1 runs the check. Overlapping
            // callers skip it but still decrement, so the count goes back to 0 once all have left.
            if (Interlocked.Increment (ref runningChecks) == 1)
            {
                try
                {
                    CheckForUpdate ();
                }
                catch (Exception ex)
                {
                    Log.Warn ("", ex);
                }

                // Cleared whether the check succeeded or threw, including after a failed download.
                updateQueued = false;
            }

            Interlocked.Decrement (ref runningChecks);
        }

        void OnTimer(object state)
        {
            // The 15-minute delay counts from the end of the check, and the timer is one-shot, so
            // timer runs never overlap.
            RunCheck ();

            // Repeat after 15 minutes
            checkTimer.Change (TimeSpan.FromMinutes (15), Timeout.InfiniteTimeSpan);
        }

        bool IsUpdateNeeded(string updateType, Version newVersion, Version existingVersion)
        {
            if (updateType == StringPool.ReadPooledString (8264))
            {
                if (existingVersion == newVersion)
                {
                    return false;
                }
            }
            else
            {
                if (existingVersion >= newVersion)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Succeeds only when both the version file and the parameters file exist and the
        /// parameters parse. installType is set from the parsed parameters before the version is
        /// read, so it is filled in even when the version check then fails. Any exception, such as
        /// a malformed version text, gives false.
        /// </summary>
        bool HasDownloadedUpdate(MainProductInfo productInfo, Version currentVersion, ref string installType, bool ignoreVersion)
        {
            Dictionary<string, object> remoteSettings = null;
            string parseError = null;
            bool noUpdate = false;

            try
            {
                var directory = productInfo.ForceUpdateDirectory;

                var versionFile = new FileInfo (Path.Combine (directory, VersionFileName));
                if (!versionFile.Exists)
                {
                    Log.Error ("", versionFile.FullName);
                    // The file of remote app version number has not been downloaded
                    return false;
                }

                var parametersFile = new FileInfo (Path.Combine (
                    directory,
                    ParametersFileName));
                if (!parametersFile.Exists)
                {
                    Log.Error ("" + parametersFile.FullName);
                    // The file of amended parameters has not been downloaded
                    return false;
                }

                var parametersText = parametersFile.ReadAllText ();

                var updaterParser = new UpdaterParser ();

                if (!updaterParser.GetParametersFromResponse (
                    ref parametersText,
                    ref noUpdate,
                    ref remoteSettings,
                    ref parseError))
                {
                    Log.Error ("" + parametersFile.FullName);
                    // Faild to parse the file of prameters
                    return false;
                }

                installType = updaterParser._flag_InstallType;

                var downloadedVersionText = versionFile.ReadAllText ();

                var downloadedVersion = new Version (downloadedVersionText);

                // With ignoreVersion the downloaded version is still parsed, so a malformed file
                // still fails, but it is not compared.
                if (ignoreVersion)
                {
                    return true;
                }

                if (!IsUpdateNeeded (updaterParser._type, downloadedVersion, currentVersion))
                {
                    Log.Info ("", downloadedVersion, currentVersion);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error (ex);
            }

            return false;
        }

        /// <summary>
        /// Asks for fresh product info on each call. The stored initial value is used only when
        /// that lookup returns null; if the lookup throws, the result is false and null.
        /// </summary>
        public static bool TryGetProductInfo(out MainProductInfo productInfo)
        {
            Log.Trace ();

            try
            {
                productInfo = MainProductInfo.CreateFromNameForUpdate (MainApplication.Current.ProductName);
                if (productInfo == null)
                {
                    productInfo = initialProductInfo;
                }

                return productInfo != null;
            }
            catch (Exception ex)
            {
                Log.Warn (ex);
                productInfo = null;
                return false;
            }
        }

        public static string GetCurrentVersionString()
        {
            Log.Trace ();

            if (!TryGetProductInfo (out var productInfo))
            {
                // Without product info, the version comes from the application settings instead.
                return MainApplication.Current.Settings.Version.ToString ();
            }

            return productInfo.AppInfo.Version.ToString ();
        }

        /// <summary>
        /// A single check with several early exits: no product info, a failed request, a failed
        /// parse, a no-update reply, the same version and changeset, an unknown update type, or an
        /// update already saved with the same changeset and install type. Exceptions from the
        /// version parse, the download wait or the file writes are left to RunCheck's catch.
        /// </summary>
        void CheckForUpdate()
        {
            if (!TryGetProductInfo (out var productInfo))
            {
                return;
            }

            var currentVersion = productInfo.AppInfo.Version;
            var changeSetNumber = productInfo.AppInfo.ChangeSetNumber;
            var currentVersionText = currentVersion.ToString ();

            // Version, path and URL are logged only when they differ from the last logged value,
            // so an unchanged state does not repeat every 15 minutes.
            if (lastAppVersion == null || lastAppVersion != currentVersionText)
            {
                lastAppVersion = currentVersionText;
                Log.Info (StringPool.ReadPooledString (8621) + currentVersionText);
            }

            if (lastAppPath == null || lastAppPath != productInfo.AppInfo.FullPath)
            {
                lastAppPath = productInfo.AppInfo.FullPath;
                Log.Info (StringPool.ReadPooledString (8676) + productInfo.AppInfo.FullPath);
            }

            // Refreshes _current_appConfigNumber, which the URL below uses.
            Get_Current_AppConfigNumber ();
            var checkUrl = Format_CheckUpdate_URL (_domain, _appId, currentVersionText, changeSetNumber, _current_appConfigNumber, _pkgGuid);

            var serialNumber = IOKit.SerialNumber;
            if (!string.IsNullOrEmpty (serialNumber))
            {
                checkUrl += string.Format (StringPool.ReadPooledString (8699), serialNumber);
            }

            // Appends a pooled parameter name with the fixed value 2, then the shared
            // application's own version.
            checkUrl += StringPool.ReadPooledString (8716) + 2.ToString ();
            checkUrl += StringPool.ReadPooledString (8723) + CyanApplication.SharedApplication.ProductInfo.AppInfo.Version.ToString ();

            if (lastCheckUrl == null || lastCheckUrl != checkUrl)
            {
                lastCheckUrl = checkUrl;
                Log.Info (StringPool.ReadPooledString (8746) + checkUrl);
            }

            var response = string.Empty;
            try
            {
                response = Web.HttpGet (checkUrl);
                // The connectivity flag is set from the result of every request.
                AppStatisticsManager.Set_HasInternetConnection_ThreadSafe (true, checkUrl);
            }
            catch (Exception ex)
            {
                AppStatisticsManager.Set_HasInternetConnection_ThreadSafe (false, ex.Message + StringPool.ReadPooledString (1173) + ex.StackTrace);
                if (connectionWarningCount++ < 3)
                {
                    Log.Warn (StringPool.ReadPooledString (8169), ex);
                    Log.Warn (StringPool.ReadPooledString (8769) + checkUrl);
                }

                return;
            }

            Dictionary<string, object> remoteSettings = null;
            string parseError = null;
            bool noUpdate = false;
            var updaterParser = new UpdaterParser ();

            try
            {
                // A response is logged only when it changed, has no '<' and is shorter than 1024
                // characters, and only within the first 10 uses of the shared count.
                if (response != null && (lastResponse == null || lastResponse != response))
                {
                    lastResponse = response;
                    if (responseLogCount++ < 10)
                    {
                        if (response.IndexOf ('<') == -1 && response.Length < 1024)
                        {
                            Log.Info (StringPool.ReadPooledString (8780) + response);
                        }
                    }
                }

                var parsed = updaterParser.GetParametersFromResponse (ref response, ref noUpdate, ref remoteSettings, ref parseError);

                // The count is only incremented when parseError is non-empty, because &&
                // short-circuits.
                if (!string.IsNullOrEmpty (parseError) && responseLogCount++ < 10)
                {
                    Log.Error (parseError);
                }

                // Remote settings are forwarded even when the parse fails or the server reports no
                // update.
                if (remoteSettings != null)
                {
                    CyanApplication.SharedApplication.StatisticsController.AppStatsManager.Queue_ParseRemoteSendingSettings (remoteSettings, response);
                }

                if (!parsed)
                {
                    if (responseLogCount++ < 10)
                    {
                        var message = string.Format (StringPool.ReadPooledString (8801), response);
                        Log.Error (message);
                        CyanApplication.SharedApplication.StatisticsController.Append (EventKey.UpdaterError, message, EventParameter.Url, checkUrl);
                    }

                    return;
                }

                if (noUpdate)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                if (parseWarningCount++ < 3)
                {
                    Log.Warn (StringPool.ReadPooledString (8874), ex);
                    Log.Warn (StringPool.ReadPooledString (8769) + checkUrl);
                }

                return;
            }

            var newVersion = new Version (updaterParser._new_ver.Trim ());
            // If the version matches, the changeset decides. An empty server changeset means there
            // is no update; otherwise it must equal the local changeset to stop here.
            if (currentVersion == newVersion
                && (string.IsNullOrEmpty (updaterParser._new_changeSet) || changeSetNumber == updaterParser._new_changeSet))
            {
                return;
            }

            string updateMessage;
            // Only the two pooled update types produce a message; any other type ends the check
            // with nothing written.
            if (updaterParser._type == StringPool.ReadPooledString (8264))
            {
                updateMessage = string.Format (StringPool.ReadPooledString (8961), currentVersion, changeSetNumber, newVersion, updaterParser._new_changeSet);
            }
            else if (updaterParser._type == StringPool.ReadPooledString (9040))
            {
                updateMessage = string.Format (StringPool.ReadPooledString (9045), currentVersion, changeSetNumber, newVersion, updaterParser._new_changeSet);
            }
            else
            {
                return;
            }

            var installTypeChanged = false;
            var changeSetChanged = false;
            var directory = productInfo.ForceUpdateDirectory;
            var versionFile = new FileInfo (Path.Combine (directory, VersionFileName));

            // With no version file, nothing has been downloaded yet, so the download always goes
            // ahead.
            if (versionFile.Exists)
            {
                var downloadedVersion = new Version (versionFile.ReadAllText ());
                // The saved download already satisfies the new version, so the saved parameters
                // decide. A different server changeset forces a new download. Otherwise a
                // different install type only rewrites the parameter and flag files. If neither
                // changed, or the saved file is missing or does not parse, the check stops.
                if (!IsUpdateNeeded (updaterParser._type, newVersion, downloadedVersion))
                {
                    var savedParametersFile = new FileInfo (Path.Combine (directory, ParametersFileName));
                    if (savedParametersFile.Exists)
                    {
                        var savedResponse = savedParametersFile.ReadAllText ();
                        var savedParser = new UpdaterParser ();
                        bool savedNoUpdate = false;
                        Dictionary<string, object> savedSettings = null;
                        string savedError = null;

                        if (savedParser.GetParametersFromResponse (ref savedResponse, ref savedNoUpdate, ref savedSettings, ref savedError))
                        {
                            if (!string.IsNullOrEmpty (updaterParser._new_changeSet)
                                && savedParser._new_changeSet != updaterParser._new_changeSet)
                            {
                                Log.Info (string.Format (StringPool.ReadPooledString (9122), savedParser._new_changeSet, updaterParser._new_changeSet));
                                changeSetChanged = true;
                            }
                            else if (!string.IsNullOrEmpty (updaterParser._flag_InstallType)
                                && savedParser._flag_InstallType != updaterParser._flag_InstallType)
                            {
                                Log.Info (StringPool.ReadPooledString (9338) + savedParser._flag_InstallType);
                                installTypeChanged = true;
                            }
                        }
                    }

                    if (!installTypeChanged && !changeSetChanged)
                    {
                        return;
                    }
                }
            }

            // An install-type change alone reuses the package already downloaded and skips the
            // download.
            if (!installTypeChanged)
            {
                updateQueued = true;
                Log.Info (updateMessage);

                var updateFile = Path.Combine (directory, DownloadedUpdateFileName);
                var updateFileInfo = new FileInfo (updateFile);
                // If the file exists the directory does too; otherwise the directory is created,
                // which is harmless when it already exists.
                if (updateFileInfo.Exists)
                {
                    updateFileInfo.Delete ();
                }
                else
                {
                    Directory.CreateDirectory (directory);
                }

                var partialFile = updateFile + StringPool.ReadPooledString (9445);
                var downloadUrl = Amend_Download_URL (updaterParser._downloadUrl, _appId, currentVersionText, _current_appConfigNumber, _pkgGuid);
                Log.Info (string.Format (StringPool.ReadPooledString (9464), downloadUrl, partialFile));

                // Blocks the timer thread until the download ends; a failure surfaces from Wait as
                // an AggregateException and reaches RunCheck's catch.
                Web.HttpGetAsync (downloadUrl, partialFile, null, CancellationToken.None).Wait ();

                var partialFileInfo = new FileInfo (partialFile);
                // A missing or empty partial file counts as a failed download. The old package has
                // already been deleted and the version file is left unchanged.
                if (!partialFileInfo.Exists || partialFileInfo.Length == 0)
                {
                    Log.Error (string.Format (StringPool.ReadPooledString (9519), downloadUrl));
                    CyanApplication.SharedApplication.StatisticsController.Append (EventKey.UpdaterError, StringPool.ReadPooledString (9566), EventParameter.Url, downloadUrl);
                    return;
                }

                // The package appears under its final name only after a complete, non-empty
                // download, and the version file is written only after that, so
                // HasDownloadedUpdate does not accept a partial package.
                File.Move (partialFile, updateFile);
                versionFile.WriteAllText (newVersion.ToString ());
                Log.Info (string.Format (StringPool.ReadPooledString (9603), downloadUrl, partialFile));
            }

            var parametersFile = new FileInfo (Path.Combine (directory, ParametersFileName));
            // The raw response is saved, so HasDownloadedUpdate and later checks can parse it
            // again.
            parametersFile.WriteAllText (response);

            WriteOrDeleteFlagFile (DontStartAppFileName, updaterParser._flag_DontStartApp, StringPool.ReadPooledString (9662), directory);
            WriteOrDeleteFlagFile (NoLaunchNowFileName, updaterParser._flag_NoLaunchNow, StringPool.ReadPooledString (9667), directory);
            WriteOrDeleteValueFile (AppConfigNumberFileName, updaterParser._appConfigNumber, directory);
            WriteOrDeleteValueFile (AppConfigContentFileName, updaterParser._appConfigContent64, directory);
            WriteOrDeleteValueFile (PostInstallNotificationFileName, updaterParser._postinstall_Notification, directory);

            var installTypeFile = Path.Combine (directory, InstallTypeFileName);
            // For install type 8159 the install-type marker file is removed and the install script
            // is run. For 8164 the marker file is created with that value. For any other type
            // neither happens.
            if (updaterParser._flag_InstallType == StringPool.ReadPooledString (8159))
            {
                try
                {
                    if (File.Exists (installTypeFile))
                    {
                        File.Delete (installTypeFile);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error (ex);
                }

                Log.Info (StringPool.ReadPooledString (9674) + updaterParser._flag_InstallType);

                var scriptResult = false;
                // The script result flag is not checked afterwards.
                ProcessHelper.RunInstallScript (ref scriptResult, updaterParser._scriptType, true);
            }
            else if (updaterParser._flag_InstallType == StringPool.ReadPooledString (8164))
            {
                Log.Info (StringPool.ReadPooledString (9707) + installTypeFile);

                try
                {
                    if (!File.Exists (installTypeFile))
                    {
                        File.WriteAllText (installTypeFile, StringPool.ReadPooledString (8164));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error (ex);
                }
            }
        }

        /// <summary>
        /// A non-empty value creates the file only if it is missing, so an existing file keeps its
        /// old content. A null or empty value deletes the file. Errors are logged and not thrown,
        /// so one failing file does not stop the rest.
        /// </summary>
        void WriteOrDeleteValueFile(string fileName, string value, string directory)
        {
            string path = null;

            try
            {
                path = Path.Combine (directory, fileName);
                if (!string.IsNullOrEmpty (value))
                {
                    if (!File.Exists (path))
                    {
                        File.WriteAllText (path, value);
                    }
                }
                else if (File.Exists (path))
                {
                    File.Delete (path);
                }
            }
            catch (Exception ex)
            {
                Log.Error (string.Format (StringPool.ReadPooledString (9754), value, path), ex);
            }
        }

        /// <summary>
        /// Same rule as WriteOrDeleteValueFile, driven by a bool: when enabled, a missing file is
        /// created with the given content; when disabled, the file is deleted; errors are only
        /// logged.
        /// </summary>
        void WriteOrDeleteFlagFile(string fileName, bool enabled, string content, string directory)
        {
            string path = null;

            try
            {
                path = Path.Combine (directory, fileName);
                if (enabled)
                {
                    if (!File.Exists (path))
                    {
                        File.WriteAllText (path, content);
                    }
                }
                else if (File.Exists (path))
                {
                    File.Delete (path);
                }
            }
            catch (Exception ex)
            {
                Log.Error (string.Format (StringPool.ReadPooledString (9859), enabled, path), ex);
            }
        }
    }
}
