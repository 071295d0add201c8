/*
 * Builds a web notification and reports what happens to it. PeekItem turns the configured content
 * URL, or the static override, into a final URL with display options in its query. It also builds
 * a data string from optional sections: serial, system info, disk, memory, mounted volume, network
 * and battery. It then creates a ProductNotification whose window position, title and size come
 * from that query. The lifecycle callbacks each append a statistics event built from the
 * notification's fields, and some then request a window screenshot. OnCommand picks an action and
 * passes it to the action handler. All instances share three statics: the URL override, the cached
 * system-info JSON and the error counter.
 */
using System;
using System.Linq;
using System.Drawing;
using TrayAgent;
using TrayAgent.Notifications;
using Util.Diagnostics;
using Util.Cyan;
using Util.IO;
using System.Web;
using System.Web.Util;
using Util.Statistics;
using System.Dynamic;
using System.Collections.Generic;
using MonoMac.Foundation;
using Util;
namespace Notifications
{
	/// <summary>
	/// Relies on state held by the ExtraInfo base: NotificationOptions, actionHandler, Policy,
	/// SystemInfoProvider and isUnavailable.
	/// </summary>
	class WebNotificationAgent : ExtraInfo
	{
		/// <summary>
		/// Passes every argument to the base unchanged; this class adds no per-instance state.
		/// </summary>
		public WebNotificationAgent(NotificationActionHandler handler, NotificationPolicy policy, TrayAgent.Notifications.NotificationInfo info, IdleCondition condition)
            : base(handler, policy, info, condition)
        {
        }
        /// <summary>
        /// When it holds non-whitespace text, PeekItem uses it in place of
        /// NotificationOptions.ContentUrl. Being static, one value applies to every instance.
        /// </summary>
        [ExternalField("WebNotifUrl")]
        private static string webNotifUrlOverride = string.Empty;
        /// <summary>
        /// Holds the serialized system-info JSON after the first successful GetSystemInfoJson call,
        /// so the dictionary is serialized once per process. It stays null after a failed attempt,
        /// so the next call tries again.
        /// </summary>
        private static string cachedSystemInfoJson = null;
        /// <summary>
        /// Counts PeekItem failures with a post-increment, so only the first three failures are
        /// logged at Error level. For example, on the fourth failure the check sees 3 &lt; 3, which
        /// is false, and the failure is logged at Debug level.
        /// </summary>
        private static int errorCount = 0;

        /// <summary>
        /// Records the shown event, the only event that carries display position, effect and a
        /// FlowId.
        /// </summary>
        protected override void OnShown(Notification notification, DisplayPosition position, DisplayEffect effect)
        {
            // The cast result is used without a null check, so callers must pass a
            // ProductNotification.
            var n = notification as ProductNotification;

			// Append takes the event key and name, then alternating parameter/value pairs. The
			// same pairing is used in every handler here: SortOrder goes under Value_GracePeriod,
			// CreatedSeconds under Value_DisplayDuration and Kind under Value_Priority. Null
			// CommandElementId and CommandName become empty strings so each pair has a string
			// value.
			CyanApplication.SharedApplication.StatisticsController.Append(EventKey.Notification_Popup_Shown,
				notification.Name,
				EventParameter.Value_MessageSeqNum, notification.Title,
				EventParameter.Value_DisplayPosition, position.ToString(),
				EventParameter.Value_DisplayEffect, effect.ToString(),
				EventParameter.Value_GracePeriod, notification.SortOrder.ToString(),
				EventParameter.Value_DisplayDuration, notification.CreatedSeconds.ToString(),
				EventParameter.Value_Priority, notification.Kind.ToString(),
				EventParameter.Value_ControllerCommand, n.Command.ToString(),
				EventParameter.Value_ControllerCommandElementId, n.CommandElementId ?? string.Empty,
				EventParameter.Value_ControllerCommandName, n.CommandName ?? string.Empty,
				EventParameter.EntityId_CyanMessageId, n.Url,
				EventParameter.FlowId, NotificationOptions._logInfo_Show);
		}

        /// <summary>
        /// Records completion with the same fields as OnShown, minus position and effect and plus
        /// the elapsed display time. No screenshot is taken.
        /// </summary>
        protected override void OnCompleted(Notification notification)
        {
            var n = notification as ProductNotification;
            // Elapsed time runs from LastDisplayedAt to the local clock now. For example, a
            // notification displayed 90 seconds ago reports TotalSeconds around 90, formatted by
            // ToString in the current culture.
            var elapsed = DateTime.Now - notification.LastDisplayedAt;

			CyanApplication.SharedApplication.StatisticsController.Append(EventKey.Notification_Controller_Complete,
				notification.Name,
				EventParameter.Value_MessageSeqNum, notification.Title,
				EventParameter.Value_GracePeriod, notification.SortOrder.ToString(),
				EventParameter.Value_DisplayDuration, notification.CreatedSeconds.ToString(),
				EventParameter.Value_Priority, notification.Kind.ToString(),
				EventParameter.Value_TimingTotalSeconds, elapsed.TotalSeconds.ToString(),
				EventParameter.Value_ControllerCommand, n.Command.ToString(),
				EventParameter.Value_ControllerCommandElementId, n.CommandElementId ?? string.Empty,
				EventParameter.Value_ControllerCommandName, n.CommandName ?? string.Empty,
				EventParameter.EntityId_CyanMessageId, n.Url);
		}

        /// <summary>
        /// Records a snooze with a smaller set of fields: no title and no command details.
        /// </summary>
        public override void OnSnoozed(Notification notification)
        {
            var n = notification as ProductNotification;
            var elapsed = DateTime.Now - notification.LastDisplayedAt;

			CyanApplication.SharedApplication.StatisticsController.Append(EventKey.Notification_Snoozed,
				notification.Name,
				EventParameter.Value_TimingTotalSeconds, elapsed.TotalSeconds.ToString(),
				EventParameter.Value_GracePeriod, notification.SortOrder.ToString(),
				EventParameter.Value_DisplayDuration, notification.CreatedSeconds.ToString(),
				EventParameter.Value_Priority, notification.Kind.ToString(),
				EventParameter.EntityId_CyanMessageId, n.Url);

			// Runs after the statistics append, so the event is recorded even if the screenshot
			// request fails. It uses a fixed screenshot key and an empty second argument.
			CyanApplication.SharedApplication.TakeWindowScreen__MainThreadContext(Strings._Application_Notification_TakeScreenshot, string.Empty);
        }

        /// <summary>
        /// The event key and screenshot key both come from the caller, so one method records
        /// several kinds of close under different keys.
        /// </summary>
        public override void OnClosed(Notification notification, EventKey eventKey, string screenshotKey)
        {
            var elapsed = DateTime.Now - notification.LastDisplayedAt;

            var n = notification as ProductNotification;

			CyanApplication.SharedApplication.StatisticsController.Append(eventKey,
				notification.Name,
				EventParameter.Value_MessageSeqNum, notification.Title,
				EventParameter.Value_GracePeriod, notification.SortOrder.ToString(),
				EventParameter.Value_DisplayDuration, notification.CreatedSeconds.ToString(),
				EventParameter.Value_Priority, notification.Kind.ToString(),
				EventParameter.Value_TimingTotalSeconds, elapsed.TotalSeconds.ToString(),
				EventParameter.Value_ControllerCommand, n.Command.ToString(),
				EventParameter.Value_ControllerCommandElementId, n.CommandElementId ?? string.Empty,
				EventParameter.Value_ControllerCommandName, n.CommandName ?? string.Empty,
				EventParameter.EntityId_CyanMessageId, n.Url);

			// The screenshot is requested only after the close event has been appended.
			CyanApplication.SharedApplication.TakeWindowScreen__MainThreadContext(screenshotKey, string.Empty);
        }

        /// <summary>
        /// Same shape as OnClosed but with a fixed timeout key and no title, followed by a
        /// screenshot under the fixed key.
        /// </summary>
        public override void OnTimeout(Notification notification)
        {
            var elapsed = DateTime.Now - notification.LastDisplayedAt;

            var n = notification as ProductNotification;

			CyanApplication.SharedApplication.StatisticsController.Append(EventKey.Notification_Display_Timeout,
				notification.Name,
				EventParameter.Value_GracePeriod, notification.SortOrder.ToString(),
				EventParameter.Value_DisplayDuration, notification.CreatedSeconds.ToString(),
				EventParameter.Value_Priority, notification.Kind.ToString(),
				EventParameter.Value_TimingTotalSeconds, elapsed.TotalSeconds.ToString(),
				EventParameter.Value_ControllerCommand, n.Command.ToString(),
				EventParameter.Value_ControllerCommandElementId, n.CommandElementId ?? string.Empty,
				EventParameter.Value_ControllerCommandName, n.CommandName ?? string.Empty,
				EventParameter.EntityId_CyanMessageId, n.Url);

			CyanApplication.SharedApplication.TakeWindowScreen__MainThreadContext(Strings._Application_Notification_TakeScreenshot, string.Empty);
        }

        /// <summary>
        /// Decides which action to run: a non-blank BrowseUrl forces OpenUrl with that URL as the
        /// parameter. Otherwise the notification's own Command is used with an empty parameter.
        /// </summary>
        public override void OnCommand(Notification notification)
        {
            var n = notification as ProductNotification;

            Log.Info(Strings.Controller_Notify_Command, notification.Name, n.Command);

            // Starts from None; this is only overwritten by one of the two branches below.
            var command = NotificationAction.None;

            var commandParam = string.Empty;
            var browseUrl = n.BrowseUrl;
            if (!string.IsNullOrWhiteSpace(browseUrl))
            {
                commandParam = browseUrl;
                command = NotificationAction.OpenUrl;

                // A browse url always opens the url, whatever the notification action says
                if (n.Command != NotificationAction.OpenUrl)
                {
                    // The mismatch is only logged; the URL is still opened. The message carries
                    // the notification's Url, the option name and its stored Command.
                    var s = string.Format("Controller:Command The notification action is not OpenUrl but url has a value. Notif_ID={0}\t\tMessage: Controller:Command={1}\t\tN.Command={2}", n.Url, NotificationOptions.Name, n.Command);
                    Log.Error(s);
                }
            }
            else
            {
                // No BrowseUrl, so the parameter stays empty and the notification's own action is
                // used as is.
                command = n.Command;
            }
            // A None action is logged but still passed on to the handler, because there is no
            // early return.
            if (command == NotificationAction.None)
            {
                var s = string.Format("Controller:Command The notification action is NONE. Notif_ID={0}\t\tMessage: Controller:Command={1}", n.Url, NotificationOptions.Name);
                Log.Error(s);
            }
            // A SortOrder of 0 uses the notification name as the channel. Any other value sends
            // the literal "(Not Broadcast)".
            var commandChannel = notification.SortOrder == 0? notification.Name : "(Not Broadcast)";
            // The handler receives the action, its parameter, the channel, the short path, the
            // element id and CreatedSeconds, in that order.
            actionHandler.HandleAction(command,
                commandParam,
                commandChannel,
                n.ShortPath,
                n.CommandElementId,
                notification.CreatedSeconds);
        }

        /// <summary>
        /// Copies a key only when the source has it. Missing keys stay absent from the target
        /// rather than being set to null. An existing target entry with the same key is
        /// overwritten.
        /// </summary>
        private static void CopyValue(IDictionary<string, object> source, IDictionary<string, object> target, string key)
        {
            object o;
            if (!source.TryGetValue(key, out o))
                return;

            target[key] = o;
        }

        /// <summary>
        /// Uses an ExpandoObject as a string-keyed dictionary so JavaScriptSerializer emits a JSON
        /// object holding only the selected keys. Each key is an enum name taken through ToString,
        /// and keys come from both EventParameter and EventKey.
        /// </summary>
        private string SerializeSystemInfo(IDictionary<string, object> source)
        {
            IDictionary<string, object> info = new System.Dynamic.ExpandoObject();
            CopyValue(source, info, EventParameter.EntityId_User.ToString());
            CopyValue(source, info, EventParameter.EntityId_Domain.ToString());
            CopyValue(source, info, EventKey.Session_Login.ToString());
            CopyValue(source, info, EventParameter.EntityId_AppInstanceId.ToString());
            CopyValue(source, info, EventKey.Application_Launch.ToString());
            CopyValue(source, info, EventParameter.EntityId_AppVersion.ToString());
            CopyValue(source, info, EventParameter.Value_Platform.ToString());
            CopyValue(source, info, EventKey.MachineAuthentication_MachineIdChange.ToString());
            // The machine name comes from the environment, not the source dictionary, and is
            // skipped when empty. Add cannot collide because this key is not copied anywhere else.
            if (!string.IsNullOrEmpty(Environment.MachineName))
                info.Add(EventParameter.EntityId_MachineName.ToString(), Environment.MachineName);
            CopyValue(source, info, EventParameter.EntityId_MachineId.ToString());

            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return serializer.Serialize(info);
        }

        /// <summary>
        /// An empty cached string counts as not cached, so it is rebuilt.
        /// </summary>
        private string GetSystemInfoJson()
        {
            if (!string.IsNullOrEmpty(cachedSystemInfoJson))
                return cachedSystemInfoJson;

            try
            {
                // Profiler info is added to the shared dictionary before serializing, so anything
                // it contributes is present when the keys are copied.
                StatsSysInfo.AddProfilerInfo(AppStatistics._dict_SystemInfo);
                cachedSystemInfoJson = SerializeSystemInfo(AppStatistics._dict_SystemInfo);
            }
            catch (Exception e)
            {
                // Any failure is logged and the method returns the still-null cache.
                // BuildSystemInfoData then appends nothing for this section.
                const string systemInfoError = "c0f9915ac27bdb7c1e3c6672df076178e";
                Log.Error(systemInfoError, e);
            }

            return cachedSystemInfoJson;
        }

        /// <summary>
        /// Returns null when no URL is configured or when any step throws; the exception is logged.
        /// </summary>
        protected override Notification PeekItem()
        {
            try
            {
                // Initialize URL
                var url = NotificationOptions.ContentUrl;

                // A non-blank override replaces the configured content URL entirely.
                if (!string.IsNullOrWhiteSpace(webNotifUrlOverride))
                {
                    url = webNotifUrlOverride;
                }
                // With no usable URL, no notification is produced for this peek.
                if (string.IsNullOrWhiteSpace(url))
                {
                    return null;
                }
                // HttpEncoder.Current is static, so this sets the encoder for the whole process.
                // It is set before the query is parsed and re-encoded below.
                HttpEncoder.Current = HttpEncoder.Default;

                var ub = new UriBuilder(url);
                var query = HttpUtility.ParseQueryString(ub.Query);
                // Positive Width and Height options overwrite any values already in the URL. A
                // value of zero or less leaves the URL's own value in place.
                if (NotificationOptions.Width > 0)
                {
                    query["Width"] = NotificationOptions.Width.ToString();
                }
                if (NotificationOptions.Height > 0)
                {
                    query["Height"] = NotificationOptions.Height.ToString();
                }
                // DisplayPosition is added only when the URL lacks one, so a position written in
                // the URL beats the configured one.
                if (string.IsNullOrEmpty(query.Get("DisplayPosition")))
                {
                    query["DisplayPosition"] = NotificationOptions.DisplayPosition.ToString();
                }
                // Each flag is sent as "1" when its option is positive; otherwise the URL is left
                // as it was.
                if (NotificationOptions.NoCloseTitle > 0)
                {
                    query["NoCloseTitle"] = "1";
                }
                if (NotificationOptions.NoScroll > 0)
                {
                    query["NoScroll"] = "1";
                }

                // The serial section always comes first. The optional sections follow in a fixed
                // order, each starting with "&".
                var data = BuildSerialData();

                ub.Query = query.ToString();
                // Re-encoding turns a literal "?" in a value into %3f or %3F; both cases are
                // turned back. For example, a value "a?b" is encoded as "a%3fb" and then written
                // back as "a?b".
                url = ub.ToString().Replace("%3f", "?").Replace("%3F", "?");

                if (NotificationOptions.JDatSystemInfo > 0)
                {
                    data += BuildSystemInfoData();
                }
                if (NotificationOptions.JDatFreeDiskSpace > 0)
                {
                    data += BuildDiskData();
                }
                if (NotificationOptions.JDatFreeMemory > 0)
                {
                    data += BuildMemoryData();
                }
                if (NotificationOptions.JDatVolumeMounted > 0)
                {
                    data += BuildMountedVolumeData();
                }
                if (NotificationOptions.JDatNetworkConnected > 0)
                {
                    data += BuildNetworkData();
                }
                if (NotificationOptions.JDatBattery > 0)
                {
                    data += BuildBatteryData();
                }

                // The data string travels with the notification separately from the URL.
                var notification = new ProductNotification(this, NotificationOptions.Name, url, 0, data);

                // QueryValues is parsed from the text after the first '?'. A URL with no '?'
                // leaves QueryValues unset, and the query checks below are skipped.
                var i = url.IndexOf('?');
                if (i != -1)
                    notification.QueryValues = HttpUtility.ParseQueryString(url.Substring(i + 1));

                // A timeout of zero or less leaves WaitBeforeClose at the notification's own
                // default.
                var timeout = NotificationOptions.DisplayTimeoutSeconds;
                if (timeout > 0)
                    notification.WaitBeforeClose = timeout;

                // The configured position is the default here; a parseable DisplayPosition in the
                // query replaces it below.
                notification.DisplayPosition = NotificationOptions.DisplayPosition;

                if (notification.QueryValues != null)
                {
                    var values = notification.QueryValues;

                    // Only the presence of WindowNoClose matters. Any value, including an empty
                    // one, triggers the scheduling call.
                    if (values["WindowNoClose"] != null)
                    {
                        Policy.ScheduleDisplay(null);
                    }

                    // Because PeekItem fills in DisplayPosition when missing, this normally sees
                    // the URL's value or the configured one. Enum.TryParse is case-sensitive and
                    // also accepts numeric text. On failure the value is logged and the configured
                    // position is kept.
                    var positionValue = values.Get("DisplayPosition");
                    if (!string.IsNullOrEmpty(positionValue))
                    {
                        DisplayPosition position;
                        if (Enum.TryParse(positionValue, out position))
                            notification.DisplayPosition = position;
                        else
                            Log.Info("9aca7c0c4f718089dcf5a6de9de099d9", positionValue);
                    }

                    var title = values.Get("WindowTitle");
                    if (!string.IsNullOrEmpty(title))
                    {
                        // ParseQueryString has already decoded the value once, so this is a second
                        // decode. For example, "%2520" becomes "%20" after parsing and then a
                        // space here.
                        notification.WindowTitle = HttpUtility.UrlDecode(title);
                    }

                    // Missing or non-numeric Width and Height parse to 0. The size is set when
                    // either one is positive, so Width=400 with no Height gives SizeF(400, 0).
                    var width = 0;
                    var height = 0;
                    Int32.TryParse(values.Get("Width"), out width);
                    Int32.TryParse(values.Get("Height"), out height);
                    if (width > 0 || height > 0)
                    {
                        notification.WindowSize = new System.Drawing.SizeF(width, height);
                    }
                }

                return notification;
            }
            catch (Exception ex)
            {
                const string displayError = "c98f11d9e78789b1548248a50b777a6ef";
                // The message is formatted with ContentUrl, not with the override or the final
                // URL.
                var errMsg = string.Format(displayError, NotificationOptions.ContentUrl);
                if (errorCount++ < 3)
                    Log.Error(errMsg, ex);
                else
                    Log.Debug(errMsg, ex);
            }

            return null;
        }

        /// <summary>
        /// Only logs the ProductUrl before display. A notification of any other type logs with an
        /// empty URL.
        /// </summary>
        protected override void DequeueItem(Notification notification)
        {
            var browseUrl = string.Empty;
            var n = notification as ProductNotification;
            if (n != null)
                browseUrl = n.ProductUrl;
            const string beforeShowMessage = "c0dc007cb0af6dc34440fc3cd6aff1597";
            Log.Info(beforeShowMessage + browseUrl);
        }

        /// <summary>
        /// Returns an empty string when JDat is zero or less. Otherwise it returns a fixed prefix
        /// followed by a value chosen by JDat.
        /// </summary>
        private string BuildSerialData()
        {
            var data = string.Empty;
            if (NotificationOptions.JDat > 0)
            {
                var preferReg = false;
                // This is the first character of JDat's decimal text, kept only for values other
                // than 1 and 2. For example, JDat 37 gives "3".
                var s = NotificationOptions.JDat.ToString().Substring(0, 1);
                if (NotificationOptions.JDat == 1)
                {
                    // For JDat 1 the provider's value is always used; preferReg only decides
                    // whether a log line is written.
                    s = SystemInfoProvider.GetExtraInfo(out preferReg, this);
                    if (preferReg)
                    {
                        if (MainApplication.LogLevel > 0)
                        {
                            const string expandingMessage = "c7dea6c6e248920d6a776b30f1cc6f63c";
                            Log.Info(string.Format(expandingMessage, NotificationOptions.Name));
                        }
                    }
                }
                else if (NotificationOptions.JDat == 2)
                {
                    s = SystemInfoProvider.GetExtraInfo(out preferReg, this);
                    // For JDat 2 the provider's value is kept only when preferReg comes back true.
                    // Otherwise it is replaced by a fixed constant.
                    if (!preferReg)
                    {
                        s = "e6d4a9f8388da4e529b79cc1c392b9cd7";
                        if (MainApplication.LogLevel > 0)
                        {
                            const string expandingRelativeMessage = "c84eda1d4f8755a32d9b4217669206d47";
                            Log.Info(string.Format(expandingRelativeMessage, NotificationOptions.Name));
                        }
                    }
                    else if (MainApplication.LogLevel > 0)
                    {
                        const string expandingMessage = "c7dea6c6e248920d6a776b30f1cc6f63c";
                        Log.Info(string.Format(expandingMessage, NotificationOptions.Name));
                    }
                }
                else
                {
                    // Other JDat values keep the first-digit text and only log, when logging is
                    // enabled.
                    if (MainApplication.LogLevel > 0)
                    {
                        const string notExpandingMessage = "c57997a29ba02b15e61d46076ff865f24";
                        Log.Info(string.Format(notExpandingMessage, NotificationOptions.Name));
                    }
                }

                const string serialPrefix = "c95ab8dd0402da4e23147e8e09e566ed8";
                data += serialPrefix + s;
            }
            return data;
        }

        /// <summary>
        /// Returns "&amp;" plus an event parameter carrying the system-info JSON. It returns an
        /// empty string when the dictionary is null or no JSON could be built.
        /// </summary>
        private string BuildSystemInfoData()
        {
            var data = string.Empty;

            if (AppStatistics._dict_SystemInfo != null)
            {
                var sysInfo = GetSystemInfoJson();
                // Writes the full JSON to the log when LogLevel is positive.
                if (MainApplication.LogLevel > 0)
                {
                    const string jsonInfoMessage = "c705eb055a508617a6fecc56e7fe10dd5";
                    Log.Info(string.Format(jsonInfoMessage, sysInfo));
                }
                if (!string.IsNullOrEmpty(sysInfo))
                {
                    var param = IdleCondition.BuildEventParam(util_AppConfig.AppEvent_KeyId.Learning_Platform_Info, sysInfo);
                    data += "&" + param;
                }
            }
            else
            {
                const string missingSystemInfo = "c9fe446075faab5670d02e08220638f03";
                Log.Error(missingSystemInfo);
            }
            return data;
        }

        /// <summary>
        /// Free and total space for "/" and the name of the first mounted visible volume go into a
        /// template under the disk key id. If an early step throws, the defaults stay: total
        /// 1000000000, free 0 and an empty name. If only the volume lookup fails, the sizes are
        /// real and the name is empty.
        /// </summary>
        private string BuildDiskData()
        {
            var data = string.Empty;

            ulong totalSize = 1000000000;
            ulong totalFreeSpace = 0;
            NSUrl[] mountedVolumeNSUrls;
            NSUrl rootUrl;
            var strVolName = string.Empty;
            try
            {
                var fm = NSFileManager.DefaultManager;
                var attrs = fm.GetFileSystemAttributes("/");
                totalFreeSpace = attrs.FreeSize;
                totalSize = attrs.Size;
                mountedVolumeNSUrls = fm.GetMountedVolumes(null, NSVolumeEnumerationOptions.SkipHiddenVolumes);
                // The first entry of the mounted-volume list is taken as the root volume.
                rootUrl = mountedVolumeNSUrls[0];
                NSObject localizedName;
                NSError error;
                if (!rootUrl.TryGetResource(NSUrl.LocalizedNameKey, out localizedName, out error))
                {
                    const string volumeNameError = "c0725a0f897bccb609df47e1e85c7d671";
                    Log.Error(volumeNameError);
                }
                else
                {
                    // The name is escaped for JSON before it goes into the template.
                    strVolName = localizedName.ToString().EscapeForJson();
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            var freeSpace = MeasurementUnitConverter.ConvertSizeToString((long)totalFreeSpace);
            var totalSpace = MeasurementUnitConverter.ConvertSizeToString((long)totalSize);

            const string diskTemplate = "cb64b9abed4c4c39026fdf24df31159a3";
            var strInfo = diskTemplate;
            // Placeholders are replaced first and then every brace is removed. That also strips
            // braces from substituted values, so a volume named "{A}" appears as "A".
            strInfo = strInfo
                .Replace(EventParameter.Value_FreeDiskSpace20.ToString(), freeSpace)
                .Replace(EventParameter.Value_TotalDiskSpace20.ToString(), totalSpace)
                .Replace(EventParameter.Value_VolumeName.ToString(), strVolName)
                .Replace("{", string.Empty)
                .Replace("}", string.Empty);
            var param = IdleCondition.BuildEventParam(util_AppConfig.AppEvent_KeyId.Notification_Disk_Info, strInfo);
            data += "&" + param;
            return data;
        }

        /// <summary>
        /// Same pattern as BuildDiskData: converted sizes fill a template sent under the memory key
        /// id. The same defaults are used when reading fails.
        /// </summary>
        private string BuildMemoryData()
        {
            var data = string.Empty;

            ulong totalSize = 1000000000;
            ulong totalFreeSpace = 0;
            try
            {
                // Free memory is read from QuotaProbe, while the total comes from physical
                // memory.
                totalFreeSpace = QuotaProbe.GetFreeMemory();

                var sysInfo = NativeHelpers.GetSystemInformation();
                totalSize = sysInfo.PhysicalMemory;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            var freeSpace = MeasurementUnitConverter.ConvertSizeToString((long)totalFreeSpace);
            var totalSpace = MeasurementUnitConverter.ConvertSizeToString((long)totalSize);

            const string memoryTemplate = "cf8dbab66b80a823769e7ccd2dfe4f514";
            var strInfo = memoryTemplate;
            strInfo = strInfo
                .Replace(EventParameter.Value_FreeMemory20.ToString(), freeSpace)
                .Replace(EventParameter.Value_TotalMemory20.ToString(), totalSpace)
                .Replace("{", string.Empty)
                .Replace("}", string.Empty);
            var param = IdleCondition.BuildEventParam(util_AppConfig.AppEvent_KeyId.Notification_Memory_Info, strInfo);
            data += "&" + param;
            return data;
        }

        /// <summary>
        /// Reads the active volume's name, file-system type and path from the provider when it is a
        /// MountWatchCheck. If that throws, the failure is logged and the values stay empty.
        /// </summary>
        private string BuildMountedVolumeData()
        {
            var data = string.Empty;

            var mountedVolumeName = string.Empty;
            var mountedVolumeFileSystem = string.Empty;
            var mountedVolumePath = string.Empty;
            try
            {
                var mountWatch = SystemInfoProvider as MountWatchCheck;
                mountedVolumeName = mountWatch.ActiveName;
                mountedVolumeFileSystem = mountWatch.ActiveType;
                mountedVolumePath = mountWatch.ActivePath;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            // When the base marks the source unavailable, all three values are replaced by the
            // same constant.
            if (isUnavailable)
            {
                mountedVolumeName = "e690a28641946d58891e5b264b347e0c9";
                mountedVolumeFileSystem = "e690a28641946d58891e5b264b347e0c9";
                mountedVolumePath = "e690a28641946d58891e5b264b347e0c9";
            }
            const string mountedVolumeTemplate = "c5116fcb68ea8d26728b958bcfabf5c89";
            var strInfo = mountedVolumeTemplate;
            // Each value is wrapped in double quotes before substitution, and then all braces are
            // removed.
            strInfo = strInfo
                .Replace(EventParameter.Value_VolumeFormatted.ToString(), string.Format("\"{0}\"", mountedVolumeFileSystem))
                .Replace(EventParameter.Value_VolumeName.ToString(), string.Format("\"{0}\"", mountedVolumeName))
                .Replace(EventParameter.Value_VolumePathName.ToString(), string.Format("\"{0}\"", mountedVolumePath))
                .Replace("{", string.Empty)
                .Replace("}", string.Empty);
            var param = IdleCondition.BuildEventParam(util_AppConfig.AppEvent_KeyId.Notification_Mounted_Volume_Info, strInfo);
            data += "&" + param;
            return data;
        }

        /// <summary>
        /// The disconnected flag comes from the firewall check: 0 when CheckFirewallEnabled returns
        /// true, otherwise 1. The adapter name and speed come from the provider.
        /// </summary>
        private string BuildNetworkData()
        {
            var data = string.Empty;

            var adapterName = string.Empty;
            var connectionSpeed = 0;
            int isDisconnected;
            if (FirewallStateCache.CheckFirewallEnabled())
                isDisconnected = 0;
            else
                isDisconnected = 1;
            try
            {
                // If the provider matches both types, NetworkDetails wins because it is checked
                // second. If it matches neither, the name stays empty and the speed stays 0.
                var networkCheck = SystemInfoProvider as NonEmptyCheck;
                if (networkCheck != null)
                {
                    adapterName = networkCheck.Target;
                }

                var networkDetails = SystemInfoProvider as NetworkDetails;
                if (networkDetails != null)
                {
                    adapterName = networkDetails.AdapterName;
                    connectionSpeed = networkDetails.ConnectionSpeed;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            // Only the adapter name is replaced when unavailable; the speed and the disconnected
            // flag are kept.
            if (isUnavailable)
            {
                adapterName = "--(Disconnected)--";
            }
            const string networkTemplate = "c84fef98d91aac914cfb6ee3b45bef31a";
            var strInfo = networkTemplate;
            // Values are quoted before insertion, so a speed of 0 is inserted as "0" with its
            // quotes.
            strInfo = strInfo
                .Replace(EventParameter.Value_ConnectionSpeed.ToString(), string.Format("\"{0}\"", connectionSpeed))
                .Replace(EventParameter.Value_AdapterName.ToString(), string.Format("\"{0}\"", adapterName))
                .Replace(EventParameter.Value_Disconnected.ToString(), string.Format("\"{0}\"", isDisconnected))
                .Replace("{", string.Empty)
                .Replace("}", string.Empty);
            var param = IdleCondition.BuildEventParam(util_AppConfig.AppEvent_KeyId.Notification_Network_Adapter_Info, strInfo);
            data += "&" + param;
            return data;
        }

        /// <summary>
        /// The status, remaining time and percent come from the provider when it is a
        /// BatteryThresholdCheck. Otherwise the defaults are used: a not-available status, no time
        /// and 10 percent.
        /// </summary>
        private string BuildBatteryData()
        {
            var data = string.Empty;

            var batteryStatus = "--(not available)--";
            TimeSpan? remainingTime = new TimeSpan?();
            int? remainingPercent = 10;
            try
            {
                var batteryCheck = SystemInfoProvider as BatteryThresholdCheck;
                if (batteryCheck != null)
                {
                    // All three fields are copied as they are, so a null time or percent from the
                    // check replaces the default.
                    batteryStatus = batteryCheck.lastPowerSource;
                    remainingTime = batteryCheck.lastRemaining;
                    remainingPercent = batteryCheck.lastPercent;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            string remainingTimeString;
            if (!remainingTime.HasValue)
            {
                remainingTimeString = "--(n/a)--";
            }
            else
            {
                var t = remainingTime.Value;
                // Spans of a day or more include the days. For example, 26 hours becomes "(1.02:00:00)".
                // Shorter spans use hh:mm:ss, so 90 minutes becomes "(01:30:00)".
                if (t.TotalHours >= 24)
                {
                    remainingTimeString = t.ToString("\\(d\\.hh\\:mm\\:ss\\)");
                }
                else
                {
                    remainingTimeString = t.ToString("\\(hh\\:mm\\:ss\\)");
                }
            }

            // A null percent gives an empty string; otherwise the percent sign is appended, so 45
            // becomes "45%".
            var remainingPercentString = string.Empty;
            if (!remainingPercent.HasValue)
            {
                remainingPercentString = string.Empty;
            }
            else
            {
                remainingPercentString = string.Format("{0}%", remainingPercent);
            }
            const string batteryTemplate = "cbf2c7a425c1d1446bed2c77d48644be7";
            var strInfo = batteryTemplate;
            // Quoted status, time and percent fill the template, and then all braces are removed.
            strInfo = strInfo
                .Replace(EventParameter.Value_BatteryStatus.ToString(), string.Format("\"{0}\"", batteryStatus))
                .Replace(EventParameter.Value_BatteryRemainingTime.ToString(), string.Format("\"{0}\"", remainingTimeString))
                .Replace(EventParameter.Value_BatteryRemainingPercent.ToString(), string.Format("\"{0}\"", remainingPercentString))
                .Replace("{", string.Empty)
                .Replace("}", string.Empty);
            var param = IdleCondition.BuildEventParam(util_AppConfig.AppEvent_KeyId.Notification_Network_Adapter_Info, strInfo);
            data += "&" + param;
            return data;
        }
    }
}
