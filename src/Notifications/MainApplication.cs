/*
 * Runs a notifications agent as the process's main application object. Main hands a factory to
 * CyanApplication.RunApplication, and the constructor builds the notification pipeline: product
 * info, message storage, application monitor, event receiver, policy, factory and manager.
 * PostInitialize then adds the update checker, the teamViewer client, and an optional agent
 * monitor and QA server. Remote settings and remoting messages arrive through base-class
 * overrides, and most handlers that touch instance state are posted to MainThreadContext. Per-kind
 * watermarks are kept in memory and persisted with ProductInfo registry values, so stale or
 * repeated commands and web notifications are dropped. Product info is cached in static fields
 * under a lock and refetched after sixty minutes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Util;
using Util.Cyan;
using Util.IO;
using Util.Threading;
using BellaRio;
using BellaRio.AppEvents;
using GSClient;
using Util.ApplicationManagement;
using Util.Statistics;
using util_AppConfig;
using System.Threading;
using Mono.Unix.Native;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Util.Native;
using Util.Net;
using Util.Remoting;
using Util.Reporting;
using Util.WebX;
using Util.Diagnostics;
using Microsoft.Win32;
using Util.ResourceManagement;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace Notifications
{
    /// <summary>
    /// Sealed subclass of CommunicableApplication; the running instance is reached through Current,
    /// which casts SharedApplication to this type.
    /// </summary>
    internal sealed class MainApplication : CommunicableApplication
    {
        /// <summary>
        /// Backing delegate for WebNotification; OnWebNotification raises it only after an id
        /// passes the newer-than check and has been persisted.
        /// </summary>
        EventHandler<Util.Statistics.Remote_WebNotif_EventArgs> webNotification;
        public event EventHandler<Util.Statistics.Remote_WebNotif_EventArgs> WebNotification {
            // Lock-free subscription: the loop snapshots the field, builds a combined delegate,
            // and CompareExchange stores it only if the field still equals the snapshot; otherwise
            // n receives the current value and the loop retries with it.
            add {
                EventHandler<Util.Statistics.Remote_WebNotif_EventArgs> n = webNotification;
                EventHandler<Util.Statistics.Remote_WebNotif_EventArgs> s;
                do {
			        s = n;
			        n = Interlocked.CompareExchange(ref webNotification, (EventHandler<Util.Statistics.Remote_WebNotif_EventArgs>)System.Delegate.Combine(s, value), n);
		        } while (n != s);
            }
            // Same compare-and-swap loop using Delegate.Remove; removing a handler that is not
            // subscribed yields an unchanged list, so the swap succeeds on the first pass.
            remove {
		        EventHandler<Util.Statistics.Remote_WebNotif_EventArgs> n = webNotification;
                EventHandler<Util.Statistics.Remote_WebNotif_EventArgs> s;
                do {
			        s = n;
			        n = Interlocked.CompareExchange(ref webNotification, (EventHandler<Util.Statistics.Remote_WebNotif_EventArgs>)System.Delegate.Remove(s, value), n);
		        } while (n != s);
            }
        }


        /// <summary>
        /// Backing delegate for ChatActiveChanged; OnChatActiveChanged raises it only when the
        /// resolved chat state differs from the previous one.
        /// </summary>
        EventHandler<ChatActiveChangedEventArgs> chatActiveChanged;
        public event EventHandler<ChatActiveChangedEventArgs> ChatActiveChanged {
            // Same compare-and-swap subscription loop as WebNotification, applied to
            // chatActiveChanged.
            add {
                EventHandler<ChatActiveChangedEventArgs> n = chatActiveChanged;
                EventHandler<ChatActiveChangedEventArgs> s;
                do {
			        s = n;
			        n = Interlocked.CompareExchange(ref chatActiveChanged, (EventHandler<ChatActiveChangedEventArgs>)System.Delegate.Combine(s, value), n);
		        } while (n != s);
            }
            remove {
		        EventHandler<ChatActiveChangedEventArgs> n = chatActiveChanged;
                EventHandler<ChatActiveChangedEventArgs> s;
                do {
			        s = n;
			        n = Interlocked.CompareExchange(ref chatActiveChanged, (EventHandler<ChatActiveChangedEventArgs>)System.Delegate.Remove(s, value), n);
		        } while (n != s);
            }
        }


	    #region Configuration

	    // Config setting, e.g. /StartQaServer:
        [ExternalField("StartQaServer")]
		private static bool startQaServer = false;

		// Config setting, e.g. open TrayAgent.exe /TestInstallUpdate:
        [ExternalField("TestInstallUpdate")]
		private static bool testInstallUpdate = false;

		// Config setting, e.g. /crashsim
        [ExternalField("crashsim")]
		private static bool crashSimulation = false;

		// e.g. Trayagent-container.exe /LaunchAtAgent
        [ExternalAppOption("LaunchAtAgent")]
		private static bool launchAtAgent = false;

		// Config setting, e.g. TrayAgent.exe /serviceStateStorageDirPath:C:\tmp    (path without quotes!)
        [ExternalAppOption("serviceStateStorageDirPath")]
		public static string ServiceStateStorageDirPath = StringPool.ReadPooledString(4175);

		/// <summary>
		/// Unlike ServiceStateStorageDirPath it carries no ExternalField or ExternalAppOption
		/// attribute, so it starts as the pooled string until code assigns it.
		/// </summary>
		public static string SecondaryDataPath = StringPool.ReadPooledString(4252);

		#endregion


	    #region LogLevel

	    // Config setting, e.g. /LogLevelNotifications:
        [ExternalField("LogLevelNotifications")]
		private static int logLevelNotifications = 0;

        /// <summary>
        /// Read/write view of the same static field that the /LogLevelNotifications setting fills,
        /// so both sources change one value.
        /// </summary>
        public static int LogLevel
        {
            get { return logLevelNotifications; }
            set { logLevelNotifications = value; }
        }

		#endregion


	    #region MouseEvent

	    /// <summary>
	    /// Static backing delegate, so subscribers need no instance; HandleMessage_Remoting raises
	    /// it for SmcMouseOverCounter with the mouse args object as sender.
	    /// </summary>
	    private static EventHandler<System.EventArgs> mouseEvent;

	    /// <summary>
	    /// Static event using the same compare-and-swap subscription loop as the instance events
	    /// above.
	    /// </summary>
	    public static event EventHandler<System.EventArgs> MouseEvent {
            add {
                EventHandler<System.EventArgs> n = mouseEvent;
                EventHandler<System.EventArgs> s;
                do {
			        s = n;
			        n = Interlocked.CompareExchange(ref mouseEvent, (EventHandler<System.EventArgs>)System.Delegate.Combine(s, value), n);
		        } while (n != s);
            }
            remove {
		        EventHandler<System.EventArgs> n = mouseEvent;
                EventHandler<System.EventArgs> s;
                do {
			        s = n;
			        n = Interlocked.CompareExchange(ref mouseEvent, (EventHandler<System.EventArgs>)System.Delegate.Remove(s, value), n);
		        } while (n != s);
            }
        }

		#endregion


        /// <summary>
        /// Age in minutes after which GetProductInfo builds a new MainProductInfo instead of
        /// returning the cached one.
        /// </summary>
        private const int ProductInfoRefreshMinutes = 60;

        /// <summary>
        /// Shared by all callers of GetProductInfo and written only inside productInfoLock; null
        /// until the first creation attempt.
        /// </summary>
        private static MainProductInfo cachedProductInfo;

        /// <summary>
        /// Local time of the last successful creation; a failed attempt leaves it unchanged.
        /// </summary>
        private static DateTime productInfoTimestamp;

        /// <summary>
        /// Instance creation time; FatalException uses it to add a 10 second delay when a fatal
        /// error comes soon after start.
        /// </summary>
        private DateTime startTime = DateTime.Now;

        /// <summary>
        /// -1 marks "not yet loaded from storage" for each of these watermarks; each TeamViewer
        /// command kind has its own, and a kind not in the dictionary is not yet loaded.
        /// </summary>
        private long lastWebNotificationId = -1L;
        private long lastReceivedActivationTimestamp = -1L;
        /// <summary>
        /// Watermarks keyed by command; OnTeamViewerCommand reads an entry, lets
        /// ExecuteTeamViewerCommandIfNewer update it by ref, and writes it back.
        /// </summary>
        private readonly Dictionary<TeamViewerCommand, long> lastReceivedCommandTimestamps = new Dictionary<TeamViewerCommand, long>();


        /// <summary>
        /// Built in the constructor from a pooled base directory, productName and a pooled file
        /// name; OnFilesChanged starts it.
        /// </summary>
        private readonly string launcherPath;
        /// <summary>
        /// Taken from MainProductInfo, or replaced together with productBundleId by pooled defaults
        /// when either is blank.
        /// </summary>
        private readonly string productName;
        private readonly string productBundleId;

        /// <summary>
        /// Created in InitializeResources and left null if an earlier step there throws;
        /// HandleRemoteMessage_GS checks for null before using it.
        /// </summary>
        private AppEventReceiver appEventReceiver;

        /// <summary>
        /// Combines the monitor, receiver, policy, action handler and storage; notificationManager
        /// is built on top of it.
        /// </summary>
        private NotificationFactory notificationFactory;

        /// <summary>
        /// ApplicationSizeMonitor whose PathsChanged event drives OnFilesChanged.
        /// </summary>
        private MonitorBase applicationMonitor;

        public PopupPolicy popupPolicy;

        /// <summary>
        /// Null when InitializeResources throws before reaching it; ShutdownNotificationManager
        /// guards for that.
        /// </summary>
        public NotificationManager notificationManager;

        /// <summary>
        /// Created in PostInitialize before base.PostInitialize runs.
        /// </summary>
        public AppUpdateChecker updateChecker;

        /// <summary>
        /// Created at most once; StartAtAgentMonitor requires it to be null before creating it.
        /// </summary>
        private AtAgentMonitor atAgentMonitor;

        /// <summary>
        /// Rooted at ServiceStateStorageDirPath after tilde expansion.
        /// </summary>
        private MessageStorage<AppEvent> messageStorage;

        /// <summary>
        /// Created in PostInitialize with MainThreadContext; ExecuteTeamViewerCommand logs and
        /// returns while it is null.
        /// </summary>
        private TeamViewer teamViewer;

        /// <summary>
        /// Copied from product info in InitializeResources and RefreshActivation; it decides
        /// WhenActivated chat, the funnel serial and whether funnel and auto-activation events are
        /// forwarded.
        /// </summary>
        private bool isActivated;
        /// <summary>
        /// Null until the first OnChatActiveChanged; afterwards holds the last resolved state so
        /// that repeats of the same state are ignored.
        /// </summary>
        private bool? chatActiveState;

        /// <summary>
        /// Last raw setting received, NotSet included, recorded before resolution.
        /// </summary>
        private util_AppConfig.eChatActive? lastChatActiveSetting;


        /// <summary>
        /// Port the optional QA server listens on; the builder binds it to IPAddress.Any, meaning
        /// every local interface.
        /// </summary>
        private static readonly int QaServerPort = 40344;
        private LiteTcpServer qaServer;

        /// <summary>
        /// Static memory of the last auto-activation serial seen, used to drop repeats of the same
        /// serial.
        /// </summary>
        private static string lastAutoActivationSerial;

        /// <summary>
        /// Static memory of the last value SendFunnelInfo sent; an equal value is not sent again.
        /// </summary>
        private static string lastFunnelSerial;

	    /// <summary>
	    /// Cached delegate instances; StartAtAgentMonitor creates each one on first use through ??=
	    /// style assignment and reuses it afterwards.
	    /// </summary>
	    private static EventHandler<StateChangedEventArgs> atAgentStateChangedHandler;
	    private static EventHandler<StatusMessageEventArgs> atAgentStatusMessageHandler;


        /// <summary>
        /// Guards cachedProductInfo and productInfoTimestamp.
        /// </summary>
        private static readonly object productInfoLock = new object();
        /// <summary>
        /// Static count of SendRemotingMessage calls; only the first 10 calls in the process are
        /// logged.
        /// </summary>
        private static int remotingLogCount = 0;


        /// <summary>
        /// base(args) runs first, then the product name and bundle id are resolved, and
        /// InitializeResources runs last because its resource replacements read productName.
        /// </summary>
        public MainApplication(string[] args)
            : base(args)
        {
            Log.Trace(StringPool.ReadPooledString(3869));

            productName = MainProductInfo.MainProductName;
            productBundleId = MainProductInfo.MainProductBundleId;

            // Both values are replaced together when either is blank, so a real name is never
            // paired with a default bundle id, and an error is logged.
            if (string.IsNullOrWhiteSpace(productName) ||
                string.IsNullOrWhiteSpace(productBundleId))
            {
                productName = StringPool.ReadPooledString(3924);
                productBundleId = StringPool.ReadPooledString(3941);

                Log.Error(StringPool.ReadPooledString(3976));
            }

            // Built after the fallback, so it uses whichever productName was kept.
            launcherPath = Path.Combine(StringPool.ReadPooledString(4073), productName, StringPool.ReadPooledString(4148));

            InitializeResources();
        }

        #region Launch


        /// <summary>
        /// Process entry point; all work happens in Run.
        /// </summary>
        static void Main(string[] args) => Run(args);

        /// <summary>
        /// crashSimulation is checked before any application object exists; when set, a warning is
        /// logged, the exit code becomes 2 and no instance is created.
        /// </summary>
        private static void Run(string[] args)
        {
            ProxyManager._appNameForCrash = StringPool.ReadPooledString(1050);

            if (crashSimulation)
            {
                Log.Warn(StringPool.ReadPooledString(1069));
                Environment.ExitCode = 2;
                return;
            }

            // Trigger main application "factory" method
            CyanApplication.RunApplication(() => new MainApplication(args));
        }

        #endregion


        /// <summary>
        /// After base setup and logging, exactly two arguments whose first matches the pooled
        /// switch make the process install the package named by the second and then send itself
        /// SIGKILL, which cannot be caught, so SendABSettings is not reached in that case.
        /// </summary>
        protected override void PostConstruct()
        {
            Log.Trace(StringPool.ReadPooledString(1));
            base.PostConstruct();
            Log.Info(StringPool.ReadPooledString(8) + StatisticsController.StatisticsStartTime.ToString());

            string[] arguments = Args.ToArray();
            int processId = Process.GetCurrentProcess().Id;
            if (arguments.Length == 2 && string.Compare(arguments[0], StringPool.ReadPooledString(37), StringComparison.OrdinalIgnoreCase) == 0)
            {
                ProcessHelper.InstallPackage(arguments[1], null);
                Log.Info(StringPool.ReadPooledString(66));
                Syscall.kill(processId, Signum.SIGKILL);
            }

            SendABSettings();
        }


        /// <summary>
        /// Delays the fatal-exception path: if the instance is under 10 seconds old it first sleeps
        /// 10 seconds, then polls once per second for at most 600 polls (about 10 minutes) until
        /// AppUpdateChecker reports no queued update. Example: a crash 3 seconds after start with
        /// nothing queued returns after the sleep and one check.
        /// </summary>
        [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
        public override void FatalException()
        {
            if ((DateTime.Now - startTime).TotalSeconds < 10.0) // 10 Seconds
            {
                Thread.Sleep(10 * 1000); // throttle 10 seconds
            }

            for (int ii = 0; ii < 10 * 60; ++ii) // 10 minutes
            {
                if (!AppUpdateChecker.IsUpdateQueued())
                    break;

                Thread.Sleep(1000);
            }
        }

        #region Remote messages

        /// <summary>
        /// Sends payload to the main product when product info is available, otherwise logs a
        /// warning. The argument check sits outside the try block, so whatever it raises reaches
        /// the caller, while send failures are only reported.
        /// </summary>
        public void SendRemoteMessage(string payload, string suffix = null)
        {
            Log.Info(StringPool.ReadPooledString(1088) + payload);
            Check.ArgumentNotNull(payload, StringPool.ReadPooledString(1117));

            try
            {
                MainProductInfo mainProduct = GetProductInfo();
                if (mainProduct != null)
                {
                    string prefix = StringPool.ReadPooledString(1132);
                    // An empty or null suffix leaves the destination as the bare prefix; otherwise
                    // it is prefix, pooled separator, then suffix.
                    string suffixPart = string.IsNullOrEmpty(suffix) ? string.Empty : StringPool.ReadPooledString(1173) + suffix;
                    string where = prefix + suffixPart;
                    // Sent with a 15 second timeout and i_FireAndForget set to true.
                    SendRemoteMessageAsync(mainProduct, where, SerializedData.Create(payload), TimeSpan.FromSeconds(15), i_FireAndForget: true);
                }
                else
                {
                    Log.Warn(StringPool.ReadPooledString(1176));
                }
            }
            catch (Exception exc)
            {
                Report.ExceptionCaught(exc, StringPool.ReadPooledString(1273) + payload);
            }
        }

        /// <summary>
        /// Same flow as SendRemoteMessage, but the destination is an empty string and
        /// i_FireAndForget is false.
        /// </summary>
        public void SendRemoteMessageNoReply(string payload)
        {
            Log.Info(StringPool.ReadPooledString(1088) + payload);
            Check.ArgumentNotNull(payload, StringPool.ReadPooledString(1117));

            try
            {
                MainProductInfo mainProduct = GetProductInfo();
                if (mainProduct != null)
                {
                    SendRemoteMessageAsync(mainProduct, string.Empty, SerializedData.Create(payload), TimeSpan.FromSeconds(15), i_FireAndForget: false);
                }
                else
                {
                    Log.Warn(StringPool.ReadPooledString(1176));
                }
            }
            catch (Exception exc)
            {
                Report.ExceptionCaught(exc, StringPool.ReadPooledString(1273) + payload);
            }
        }

        #endregion


        #region Remoting

        /// <summary>
        /// Forwards a remoting message to the GroupSyncHost product with the given retry count,
        /// three by default; any exception is logged and not rethrown.
        /// </summary>
        public void SendRemotingMessage(eRemoting_Message messageType, object args, int retries = 3)
        {
            // logging just the first 10
            if (remotingLogCount++ < 10)
            {
                Log.Info(StringPool.ReadPooledString(1368), messageType);
            }
            try
            {
                base.SendToApp_Remoting(ProductType.GroupSyncHost, messageType, args, false, retries);
            }
            catch (Exception exception)
            {
                Log.Error(StringPool.ReadPooledString(1407) + messageType + StringPool.ReadPooledString(1522) + exception.ToString());
            }
        }

        #endregion


        #region Product info

        /// <summary>
        /// Returns the cached product info and rebuilds it when it is null or older than 60
        /// minutes. Example: created at 10:00, a call at 10:59 returns the cache and one at 11:01
        /// rebuilds it. Because the out argument is the cache field itself, a failed attempt stores
        /// whatever TryCreateFromName assigns, and the unchanged timestamp makes the next call try
        /// again.
        /// </summary>
        public static MainProductInfo GetProductInfo()
        {
            Log.Trace(StringPool.ReadPooledString(1527), typeof(MainApplication));

            lock (productInfoLock)
            {
                if (cachedProductInfo == null
                  || (DateTime.Now - productInfoTimestamp) > TimeSpan.FromMinutes(ProductInfoRefreshMinutes))
                {
                    if (MainProductInfo.TryCreateFromName(Current.ProductName, out cachedProductInfo))
                    {
                        productInfoTimestamp = DateTime.Now;
                    }
                }
            }
            return cachedProductInfo;
        }

        #endregion


        #region Remote events

        /// <summary>
        /// Both callers reach this through MainThreadContext.Post, so the dictionary is used from
        /// the main thread. A command with no entry starts at -1, which triggers loading from the
        /// registry.
        /// </summary>
        internal void OnTeamViewerCommand(TeamViewerCommand_EventArgs args)
        {
            Log.Info(StringPool.ReadPooledString(1576), args.Key);
            long timestamp = args.Timestamp;
            long lastReceivedCommandTimestamp;
            if (!lastReceivedCommandTimestamps.TryGetValue(args.Key, out lastReceivedCommandTimestamp))
                lastReceivedCommandTimestamp = -1L;
            ExecuteTeamViewerCommandIfNewer(ref lastReceivedCommandTimestamp, timestamp, args.Key);
            lastReceivedCommandTimestamps[args.Key] = lastReceivedCommandTimestamp;
        }

        /// <summary>
        /// Executes command only if timestamp is strictly greater than the watermark. Example:
        /// stored 100, an incoming 100 is dropped and 150 runs, storing 150.
        /// </summary>
        private void ExecuteTeamViewerCommandIfNewer(ref long lastTimestamp, long timestamp, TeamViewerCommand command)
        {
            string commandName = command.ToString();
            // -1 means not loaded yet; the stored registry value for this command is used when it
            // parses as a long, otherwise the watermark stays -1 and any timestamp is accepted.
            if (lastTimestamp == -1L)
            {
                long storedTimestamp;
                string storedValue = (string)ProductInfo.GetRegistryValue(StringPool.ReadPooledString(1677) + commandName);
                if (storedValue != null && long.TryParse(storedValue, out storedTimestamp))
                {
                    lastTimestamp = storedTimestamp;
                }
            }

            bool isNewer = lastTimestamp == -1L || timestamp > lastTimestamp;
            if (!isNewer)
            {
                return;
            }

            // The watermark is raised and persisted before execution, so a command that then fails
            // is not run again for the same timestamp.
            lastTimestamp = timestamp;
            ProductInfo.SetRegistryValue(StringPool.ReadPooledString(1677) + commandName, lastTimestamp.ToString(), RegistryValueKind.String, false);
            // ExecuteTeamViewerCommand is async void, so this returns at its first await without
            // waiting for the command to finish.
            ExecuteTeamViewerCommand(command);
        }

        /// <summary>
        /// Applies the same load-once, strictly-newer watermark as commands, using a single
        /// registry value for all web notifications; the event is raised only after the new id is
        /// persisted. Example: stored 7, ids 7 and 5 are dropped and 8 is raised.
        /// </summary>
        internal void OnWebNotification(Remote_WebNotif_EventArgs args)
        {
            Log.Info(StringPool.ReadPooledString(1702), args.Id, args.ContentUrl);
            if (lastWebNotificationId == -1L)
            {
                long storedId;
                string storedValue = (string)ProductInfo.GetRegistryValue(StringPool.ReadPooledString(1825));
                if (storedValue != null && long.TryParse(storedValue, out storedId))
                {
                    lastWebNotificationId = storedId;
                }
            }

            long id = args.Id;
            bool isNewer = lastWebNotificationId == -1L || id > lastWebNotificationId;
            if (!isNewer)
            {
                return;
            }

            lastWebNotificationId = id;
            ProductInfo.SetRegistryValue(StringPool.ReadPooledString(1825), lastWebNotificationId.ToString(), RegistryValueKind.String, false);
            EventArgsExtensionMethods.Raise(args, this, ref webNotification);
        }

        /// <summary>
        /// Resolves the raw setting to a bool, with NotSet always false, and acts only when it
        /// differs from the previous state. The screenshot limit, registry value and event are all
        /// updated only on a change, so a new qaScreenshots value arriving with an unchanged state
        /// is not applied.
        /// </summary>
        internal void OnChatActiveChanged(ChatActive_EventArgs args)
        {
            Log.Info(StringPool.ReadPooledString(1840), args.ChatActive);
            lastChatActiveSetting = args.ChatActive;

            bool isActive;
            if (args.ChatActive == eChatActive.NotSet)
            {
                isActive = false;
            }
            else
            {
                isActive = ResolveChatActive(args);
            }

            // The first call always passes because chatActiveState starts as null.
            if (chatActiveState.HasValue && chatActiveState.Value == isActive)
            {
                return;
            }

            chatActiveState = isActive;
            Log.Info(StringPool.ReadPooledString(1955), isActive);
            ChatWindowController.ScreenshotLimit = args.qaScreenshots;
            ProductInfo.SetRegistryValue(StringPool.ReadPooledString(2002), isActive.ToString(), RegistryValueKind.String, true);
            ChatActiveChangedEventArgs changedArgs = new ChatActiveChangedEventArgs(isActive);
            EventArgsExtensionMethods.Raise(changedArgs, this, ref chatActiveChanged);
        }

        /// <summary>
        /// WhenActivated follows isActivated as it is at call time; Never, Hidden and Blocked give
        /// false; any unlisted value, NotSet included when this is called directly, is logged as an
        /// error and gives false.
        /// </summary>
        public bool ResolveChatActive(ChatActive_EventArgs args)
        {
            switch (args.ChatActive)
            {
                case eChatActive.WhenActivated:
                    return isActivated;
                case eChatActive.Never:
                case eChatActive.Hidden:
                case eChatActive.Blocked:
                    return false;
                case eChatActive.Always:
                    return true;
                default:
                    Log.Error(string.Format(StringPool.ReadPooledString(2023), args.ChatActive));
                    return false;
            }
        }

        /// <summary>
        /// Must run on the main thread; when product info is unavailable, isActivated keeps its
        /// previous value.
        /// </summary>
        public void RefreshActivation()
        {
            EnsureMainThread();
            MainProductInfo info = GetProductInfo();
            if (info == null)
            {
                return;
            }
            isActivated = info.IsActivated;
        }

        /// <summary>
        /// Failures from opening the URL are logged as warnings and not thrown.
        /// </summary>
        public void OpenUrl(string url)
        {
            try
            {
                OpenUrlInPreferredBrowser(url);
            }
            catch (Exception exception)
            {
                Log.Warn(StringPool.ReadPooledString(2082), exception);
            }
        }

        /// <summary>
        /// Uses the browser preference stored for the main product, or the default browser when
        /// none is stored; without product info nothing is opened.
        /// </summary>
        private void OpenUrlInPreferredBrowser(string url)
        {
            MainProductInfo info = GetProductInfo();
            if (info == null)
            {
                return;
            }
            WebBrowserType browser = info.GetPreferredBrowser_FromReg() ?? WebBrowserType.Default;
            OpenUrlInWebBrowser(url, browser);
        }

        #endregion


        #region App delegate


        /// <summary>
        /// Casts the shared NSApplication delegate, so an InvalidCastException is thrown if that
        /// delegate is of another type.
        /// </summary>
        public AppDelegate AppDelegate
        {
            get { return (AppDelegate)NSApplication.SharedApplication.Delegate; }
        }

        #endregion


        #region Initialization

        /// <summary>
        /// notificationManager is null when initialization failed, so the guard is required.
        /// </summary>
        public void ShutdownNotificationManager()
        {
            if (notificationManager == null)
            {
                return;
            }
            notificationManager.Shutdown();
        }

        /// <summary>
        /// Registers resource replacements first, outside the try, then builds the pipeline in
        /// dependency order. Any exception stops the chain and leaves later fields null; it is
        /// logged and recorded in statistics, not rethrown.
        /// </summary>
        protected void InitializeResources()
        {
            Log.Trace(StringPool.ReadPooledString(103));

            InitResources(RegisterResourceReplacements);
            try
            {
                MainProductInfo productInfo = GetProductInfo();
                isActivated = productInfo.IsActivated;

                // ExpandTildeInPath turns a leading tilde into the home directory, so the
                // configured path may be written as ~/...
                messageStorage = new MessageStorage<AppEvent>(ServiceStateStorageDirPath.ExpandTildeInPath());

                applicationMonitor = new ApplicationSizeMonitor(500, 2000, 2100);

                // Subscribed before the factory and manager exist; OnFilesChanged relies only on
                // productBundleId, launcherPath and productName.
                applicationMonitor.PathsChanged += OnFilesChanged;

                appEventReceiver = new AppEventReceiver(this, productInfo);

                popupPolicy = new PopupPolicy();

                notificationFactory = new NotificationFactory(
                    applicationMonitor,
                    appEventReceiver,
                    popupPolicy,
                    new NotificationActionHandler(),
                    messageStorage);

                notificationManager = new NotificationManager(notificationFactory, NotificationBlocker.Instance);

                // LongRunning because StartNotificationRefresh sleeps 10 seconds before posting
                // the refresh.
                Task.Factory.StartNew(StartNotificationRefresh, TaskCreationOptions.LongRunning);
            }
            catch (Exception cex)
            {
                Log.Warn(StringPool.ReadPooledString(118), cex);
                StatisticsController.AppendException(cex, StringPool.ReadPooledString(191));
            }
        }


        /// <summary>
        /// updateChecker is created before the base initialization, so it already exists while
        /// that runs.
        /// </summary>
        protected override void PostInitialize()
        {
            Log.Trace(StringPool.ReadPooledString(1));

            // Must exist before base.PostInitialize runs, so it is created first.
            updateChecker = new AppUpdateChecker();

            base.PostInitialize();

            // Runs on a pool thread and is not awaited, so initialization does not wait for the
            // drive and application scans.
            Task.Factory.StartNew(CollectStatistics);

            if (launchAtAgent)
            {
                // Monitoring starts only with the /LaunchAtAgent option, using a pooled agent
                // name.
                StartAtAgentMonitor(StringPool.ReadPooledString(260));
            }

            // The handlers are attached right after construction, before any command can be
            // executed through ExecuteTeamViewerCommand.
            teamViewer = new TeamViewer(MainThreadContext);
            teamViewer.ExceptionOccurred += OnTeamViewerException;
            teamViewer.StateChanged += OnTeamViewerStateChanged;
            teamViewer.CommandProcessing += OnTeamViewerCommandProcessing;
            teamViewer.CommandProcessed += OnTeamViewerCommandProcessed;
            teamViewer.UserIdChanged += OnTeamViewerUserIdChanged;

            // Created only with /StartQaServer; a build failure is logged and leaves qaServer
            // null.
            if (startQaServer)
            {
                try
                {
                    LiteTcpServerBuilder builder = new LiteTcpServerBuilder(QaServerPort) { IpAddress = IPAddress.Any, };

                    qaServer = builder.Build();
                }
                catch (Exception cex)
                {
                    Log.Warn(StringPool.ReadPooledString(349), cex);
                }
            }

            Log.Trace(StringPool.ReadPooledString(404));
        }

        #endregion


        #region TeamViewer events



        /// <summary>
        /// This handler and the next three only log and append a TeamViewerEvent statistic; none
        /// changes application state.
        /// </summary>
        private void OnTeamViewerUserIdChanged(object sender, TeamViewerUserIdEventArgs e)
        {
            Log.Info(StringPool.ReadPooledString(411), e.UserId.Id);

            StatisticsController.Append(EventKey.TeamViewerEvent, StringPool.ReadPooledString(470), EventParameter.Command, e.UserId.Id);
        }

        private void OnTeamViewerStateChanged(object sender, TeamViewerStateChangedEventArgs e)
        {
            Log.Info(StringPool.ReadPooledString(497), e.OldState.ToString(), e.NewState.ToString());

            StatisticsController.Append(EventKey.TeamViewerEvent, StringPool.ReadPooledString(568), EventParameter.Message, e.NewState.ToString());
        }

        private void OnTeamViewerCommandProcessing(object sender, TeamViewerCommandEventArgs e)
        {
            Log.Info(StringPool.ReadPooledString(593), e.Command.ToString());

            StatisticsController.Append(EventKey.TeamViewerEvent, StringPool.ReadPooledString(662), EventParameter.Command, e.Command.ToString());
        }

        private void OnTeamViewerCommandProcessed(object sender, TeamViewerCommandEventArgs e)
        {
            Log.Info(StringPool.ReadPooledString(697), e.Command.ToString());

            StatisticsController
              .Append(EventKey.TeamViewerEvent, StringPool.ReadPooledString(764), EventParameter.Command, e.Command.ToString());
        }

        /// <summary>
        /// Logs a warning with the full exception, then records the same formatted command, state
        /// and message both as a note and alongside the exception.
        /// </summary>
        private void OnTeamViewerException(object sender, TeamViewerExceptionEventArgs e)
        {
            Log.Warn(string.Format(StringPool.ReadPooledString(797), e.Command, e.State), e.Exception);

            string message = string.Format(StringPool.ReadPooledString(914), e.Command, e.State, e.Exception.Message);

            StatisticsController.Append(EventKey.TeamViewerEvent, StringPool.ReadPooledString(1015), EventParameter.Note, message);
            StatisticsController.AppendException(e.Exception, message);
        }

        #endregion


        /// <summary>
        /// No affiliates are reported.
        /// </summary>
        public override string GetAffiliates()
        {
            return null;
        }

        /// <summary>
        /// Delegates to AppUpdateChecker for the version string.
        /// </summary>
        public override string GetCurrentVersion()
        {
            return AppUpdateChecker.GetCurrentVersionString();
        }

        /// <summary>
        /// Returns false unconditionally.
        /// </summary>
        public override bool IsAutoInitializable
        {
            [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
            get { return false; }
        }


        #region Properties

        public Util.Native.TeamViewer TeamViewerClient
        {
            get { return teamViewer; }
        }

        public string ProductName
        {
            [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
            get { return productName; }
        }

        public string ProductBundleId
        {
            [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
            get { return productBundleId; }
        }

        /// <summary>
        /// Casts the base class's SharedApplication, so it holds only while the running application
        /// is this type.
        /// </summary>
        public static MainApplication Current
        {
            get { return (MainApplication)SharedApplication; }
        }

        public AppUpdateChecker UpdateChecker
        {
            get { return updateChecker; }
        }

        #endregion


        #region Statistics

        /// <summary>
        /// Records the WCF flag when enabled, then drive information for non-removable,
        /// non-ejectable drives and a fast list of installed application names;
        /// cbSendFullDriveQuery is a false constant, so that block always runs.
        /// </summary>
        private void CollectStatistics()
        {
            if (Service.IsWcfEnabled)
            {
                StatisticsController.Append(EventKey.TrayAgent_65, StringPool.ReadPooledString(3616));
            }

            const bool cbSendFullDriveQuery = false;

            if (!cbSendFullDriveQuery)
            {
                StatisticsController.Append(EventKey.HardDriveInformation, HardDriveInfo.GetHardDriveInformationJsonString(hd => !hd.Removable && !hd.Ejectable));
                string[] cInstalledApps = ApplicationManager.GetInstalledApplicationNamesFast(StringPool.ReadPooledString(3619), 2);
                StatisticsController.AddInstalledApplicationFastStatistics(cInstalledApps);
            }
        }

        #endregion


        #region AtAgent monitor events

        /// <summary>
        /// Logs at debug level with an empty insert while the agent runs and a pooled insert
        /// otherwise.
        /// </summary>
        private static void OnAtAgentStateChanged(object sender, StateChangedEventArgs e)
        {
            Log.Debug(StringPool.ReadPooledString(3646), e.IsRunning ? string.Empty : StringPool.ReadPooledString(3765));
        }

        private static void OnAtAgentStatusMessage(object sender, StatusMessageEventArgs e)
        {
            Log.Error(StringPool.ReadPooledString(3774) + e.Message);
        }

        #endregion





        #region Remote settings


        /// <summary>
        /// Each argument type is tested separately. Handlers that touch UI or event state are
        /// posted to the main thread, and notification XML downloads go to the notification
        /// manager's work queue.
        /// </summary>
        protected override void HandleRemoteSettingsRecieved(object sender, RemoteRequestEventArgs args)
        {
            // Base handling runs first. Each later type test is independent, so one args object
            // matching several types is handled by each matching block, until a return ends the
            // whole method.
            base.HandleRemoteSettingsRecieved(sender, args);

            IsStatsQA_EventArgs qaArgs = args as IsStatsQA_EventArgs;
            if (qaArgs != null)
            {
                Log.Info(StringPool.ReadPooledString(2143));

                // Reinitializes the external fields with true and refreshes the status item, both
                // on the main thread.
                MainThreadContext.Post(() =>
                {
                    ExternalFieldManager.Initialize(true);

                    AppDelegate.StatusItemController.Refresh();
                });
            }

            NotifXML_EventArgs notifXmlArgs = args as NotifXML_EventArgs;
            if (notifXmlArgs != null)
            {
                // Queued on the manager's work queue, so downloads run one at a time alongside the
                // delayed refresh.
                notificationManager.WorkQueue.Post(() => notificationManager.DownloadNotificationXml(notifXmlArgs), null);
            }

            Remote_WebNotif_EventArgs webNotifArgs = args as Remote_WebNotif_EventArgs;
            if (webNotifArgs != null)
            {
                MainThreadContext.Post(() => OnWebNotification(webNotifArgs));
            }

            ChatActive_EventArgs chatActiveArgs = args as ChatActive_EventArgs;
            if (chatActiveArgs != null)
            {
                MainThreadContext.Post(() => OnChatActiveChanged(chatActiveArgs));
            }

            TeamViewerCommand_EventArgs commandArgs = args as TeamViewerCommand_EventArgs;
            if (commandArgs != null)
            {
                Log.Info(StringPool.ReadPooledString(2182), commandArgs.Key, commandArgs.Timestamp);
                MainThreadContext.Post(() => OnTeamViewerCommand(commandArgs));
            }

            // SendFunnelInfo always runs; when activated, the return then ends the whole handler,
            // so the remoting message is sent only while not activated.
            PAFunnel_EventArgs funnelArgs = args as PAFunnel_EventArgs;
            if (funnelArgs != null)
            {
                SendFunnelInfo(funnelArgs);

                if (isActivated)
                {
                    return;
                }

                SendRemotingMessage(eRemoting_Message.PAFunnelEvent, funnelArgs);
            }

            // A null serial is ignored, and so is the serial seen last. The serial is recorded
            // before the activation check, so a serial first seen while activated is not forwarded
            // later even if activation is lost.
            AutoActivation_EventArgs autoActivationArgs = args as AutoActivation_EventArgs;
            if (autoActivationArgs != null)
            {
                string serialNumber = autoActivationArgs.SerialNumber;
                if (serialNumber == null)
                    return;

                if (lastAutoActivationSerial == serialNumber)
                    return;

                lastAutoActivationSerial = serialNumber;

                if (isActivated)
                {
                    return;
                }

                SendRemotingMessage(eRemoting_Message.AutoActivationEvent, autoActivationArgs);
            }
        }


        #endregion


        #region Funnel

        /// <summary>
        /// A null serial becomes empty, and while activated it is replaced by a pooled value; the
        /// result is sent as a chat info message only when it differs from the last one sent.
        /// </summary>
        private void SendFunnelInfo(PAFunnel_EventArgs args)
        {
            string serialNumber = args.SerialNumber;
            if (serialNumber == null)
                serialNumber = string.Empty;

            if (isActivated)
            {
                serialNumber = StringPool.ReadPooledString(2259);
            }

            if (lastFunnelSerial == serialNumber)
                return;

            lastFunnelSerial = serialNumber;

            CyanApplication.Chat_SendInfoMsg(StringPool.ReadPooledString(2294), serialNumber);
        }

        #endregion


        /// <summary>
        /// CommandEvent, ActivationEvent, ChatAppCommandEvent and Remote_WebNotifEvent are posted
        /// to the main thread through a local function that captures remoteMessage and data. Mouse,
        /// funnel and buy-now messages run on the calling thread. Messages this class handles
        /// return null, and any other kind returns the base result.
        /// </summary>
        [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
        protected override object HandleMessage_Remoting(eRemoting_Message remoteMessage, object data)
        {
            // send message to main thread so we are worry-free about synchronization issues
            void DispatchOnMainThread()
            {
                // Exceptions raised in the posted work, including failed casts of data, are logged
                // here so they do not escape onto the main thread.
                try
                {
                    switch (remoteMessage)
                    {
                        case eRemoting_Message.CommandEvent:
                            OnTeamViewerCommand((TeamViewerCommand_EventArgs)data);
                            break;

                        case eRemoting_Message.ActivationEvent:
                            OnChatActiveChanged((ChatActive_EventArgs)data);
                            break;

                        case eRemoting_Message.ChatAppCommandEvent:
                            AppDelegate.HandleChatAppCommand((ChatAppCommand_EventArgs)data);
                            break;


                        case eRemoting_Message.Remote_WebNotifEvent:
                            Remote_WebNotif_EventArgs webNotifArgs = (Remote_WebNotif_EventArgs)data;
                            Log.Info("ApplicationName received Remote_Web_Notif_Event with bar <{0}> and id <{1}>", webNotifArgs.ContentUrl, webNotifArgs.Id);
                            OnWebNotification(webNotifArgs);
                            break;
                    }
                }
                catch (Exception cex) // don't crash app if we fail here!
                {
                    Log.Error(StringPool.ReadPooledString(75920), remoteMessage, cex.ToString());
                }
            }

            switch (remoteMessage)
            {
                case eRemoting_Message.CommandEvent:
                case eRemoting_Message.ActivationEvent:
                case eRemoting_Message.ChatAppCommandEvent:
                case eRemoting_Message.Remote_WebNotifEvent:
                    MainThreadContext.Post(DispatchOnMainThread);
                    break;


                // Logs when the last mouse event occurred and the whole seconds since then,
                // measured against UtcNow, then raises the static MouseEvent. Example: 90.7
                // seconds elapsed logs 90.
                case eRemoting_Message.SmcMouseOverCounter:
                    MainApp_MouseEvent_Args cMouseEventArgs = data as MainApp_MouseEvent_Args;

                    string strLogString = null;
                    if (cMouseEventArgs.LastMouseEvent.HasValue)
                    {
                        strLogString = cMouseEventArgs.LastMouseEvent.Value.ToString(StringPool.ReadPooledString(2337)) + StringPool.ReadPooledString(1173) + ((int)(DateTime.UtcNow - cMouseEventArgs.LastMouseEvent.Value).TotalSeconds) + StringPool.ReadPooledString(2372);
                    }
                    Log.Info(StringPool.ReadPooledString(2383), strLogString);

                    EventArgsExtensionMethods.Raise(EventArgs.Empty, cMouseEventArgs, ref mouseEvent);
                    break;


                case eRemoting_Message.PAFunnelEvent:
                    SendFunnelInfo(data as PAFunnel_EventArgs);
                    break;


                // Stamps the buy-now time in local time.
                case eRemoting_Message.SmcBuyNowTimestamp:
                    AppStatisticsManager._lastBuyNow_Time = DateTime.Now;
                    break;


                default:
                    return base.HandleMessage_Remoting(remoteMessage, data);
            }

            return null;
        }


        /// <summary>
        /// Logs at most the first 30 characters of the raw data, and with null data logs an error
        /// and returns without calling base. Data equal to UiText9 is only logged; any other data
        /// goes to appEventReceiver when it exists. Base handling follows for all non-null data.
        /// Example: 50 raw characters log the first 30 and the length 30.
        /// </summary>
        [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
        protected override void HandleRemoteMessage_GS(RemoteMessage message)
        {
            Check.ArgumentNotNull(message, StringPool.ReadPooledString(1117));

            SerializedData cData = message.Data;

            if (cData != null && cData.RawData != null)
            {
                int cLogLength = cData.RawData.Length;
                if (cLogLength > 30)
                {
                    cLogLength = 30;
                }
                Log.Info(string.Format(StringPool.ReadPooledString(2523), message.Sender, cData.RawData.Substring(0, cLogLength), cLogLength));
            }
            else
            {
                Log.Info(StringPool.ReadPooledString(2626), message.Sender, message.Data);
            }

            if (cData == null)
            {
                Log.Error(StringPool.ReadPooledString(2713));
                return;
            }

            // Null raw data is treated as an empty command, so it cannot match UiText9 unless that
            // text is empty and still goes to the receiver.
            string cCommand = cData.RawData ?? string.Empty;
            if (cCommand == UiTexts.UiText9)
            {
                Log.Info(StringPool.ReadPooledString(2772));
            }
            else if (appEventReceiver != null)
            {
                if (appEventReceiver.HandleMessage(cData))
                    Log.Trace(StringPool.ReadPooledString(2889), appEventReceiver);
            }

            base.HandleRemoteMessage_GS(message);
        }


        #region TeamViewer commands

        /// <summary>
        /// async void, so callers continue after the first await. Failures of a supported command
        /// are logged and recorded as statistics rather than thrown. Unsupported commands are
        /// logged with the client state and the supported list.
        /// </summary>
        private async void ExecuteTeamViewerCommand(TeamViewerCommand command)
        {
            if (teamViewer == null)
            {
                Log.Warn(StringPool.ReadPooledString(76041), command);
                return;
            }

            if (teamViewer.SupportedCommands.Contains(command))
            {
                try
                {
                    await teamViewer.ExecuteCommandAsync(command);
                }
                catch (Exception)
                {
                    Log.Warn(StringPool.ReadPooledString(76195), command);

                    StatisticsController.Append(EventKey.TeamViewerEvent, StringPool.ReadPooledString(76294), EventParameter.Command, command.ToString());
                }
            }
            else
            {
                // Builds a comma-separated list, for example "A, B, C"; an empty supported set
                // leaves it null in the log.
                string supportedCommands = null;
                foreach (TeamViewerCommand supportedCommand in teamViewer.SupportedCommands)
                {
                    if (supportedCommands == null)
                    {
                        supportedCommands = supportedCommand.ToString();
                    }
                    else
                    {
                        supportedCommands = supportedCommands + $", {supportedCommand}";
                    }
                }
                Log.Info(StringPool.ReadPooledString(76333), command, teamViewer.State, supportedCommands);
            }
        }

        #endregion


        #region AtAgent monitor

        /// <summary>
        /// Allowed only once, since it requires atAgentMonitor to be null. The monitor is built
        /// with 5 and 15 second TimeSpans, and the static handler fields are reused after first
        /// assignment.
        /// </summary>
        private void StartAtAgentMonitor(string agentName)
        {
            Log.Info(StringPool.ReadPooledString(2936));

            Check.OperationValid(atAgentMonitor == null);

            atAgentMonitor = new AtAgentMonitor(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), agentName);

            atAgentMonitor.StateChanged += atAgentStateChangedHandler
                                           ?? (atAgentStateChangedHandler = OnAtAgentStateChanged);

            atAgentMonitor.StatusMessage += atAgentStatusMessageHandler
                                            ?? (atAgentStatusMessageHandler = OnAtAgentStatusMessage);
        }

        #endregion


        #region Application monitoring


        /// <summary>
        /// Scans the directories under the ProgramFiles special folder that match the pooled
        /// pattern; those that cannot be read as applications are skipped. Returns true at the
        /// first one whose bundle id equals productBundleId, compared ordinally.
        /// </summary>
        private bool IsOtherVariantInstalled()
        {
            // try /Applications
            string cAppsDirPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            foreach (string cAppPath in Directory.EnumerateDirectories(cAppsDirPath, StringPool.ReadPooledString(3545)))
            {
                ApplicationInfo cAppInfo = null;
                if (!ApplicationInfo.TryCreateFromPath(cAppPath, out cAppInfo))
                {
                    continue;
                }
                string cAppBundleId = cAppInfo.BundleId;

                if (cAppBundleId.Equals(productBundleId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Maps two pooled resource keys to the application Name and productName;
        /// InitializeResources registers these before building anything.
        /// </summary>
        private void RegisterResourceReplacements(IResourceRegistrator registrator)
        {
            registrator.RegisterReplacement(StringPool.ReadPooledString(3556), Name);
            registrator.RegisterReplacement(StringPool.ReadPooledString(3581), productName);
        }


        /// <summary>
        /// This waits 10 seconds after initialization and then refreshes on the notification
        /// manager's work queue, so the refresh is serialized with notification XML downloads.
        /// </summary>
        private void StartNotificationRefresh()
        {
            // Runs on the LongRunning task, so the sleep blocks that task's thread rather than the
            // work queue.
            Thread.Sleep(10 * 1000);
            notificationManager.WorkQueue.Post(RefreshNotificationsSafe, null);
        }

        /// <summary>
        /// For each changed path that is an application with this product's bundle id, the launcher
        /// is started unless the ProgramFiles scan finds a match, in which case the path is
        /// skipped. Paths that are not applications are logged at debug level.
        /// </summary>
        private void OnFilesChanged(object sender, FilesChangedEventArgs e)
        {
            foreach (string cAppPath in e.Paths)
            {
                ApplicationInfo cAppInfo = null;
                if (!ApplicationInfo.TryCreateFromPath(cAppPath, out cAppInfo))
                {
                    Log.Debug($"Unhandled process with FileName <{cAppPath}>");
                    continue;
                }
                string cAppBundleId = cAppInfo.BundleId;

                if (cAppBundleId.Equals(productBundleId, StringComparison.Ordinal))
                {
                    if (!IsOtherVariantInstalled()) // check if other install variants are installed
                    {
                        Log.Info(StringPool.ReadPooledString(3236) + launcherPath);

                        // An empty code means the launcher was found; statistics are sent either
                        // way, and the start is attempted even when the file is missing.
                        string errorCode = string.Empty;
                        try
                        {
                            if (!File.Exists(launcherPath))
                            {
                                errorCode = StringPool.ReadPooledString(3303);
                                Log.Error(StringPool.ReadPooledString(3354) + launcherPath);
                            }
                        }
                        catch (Exception exc)
                        {
                            Log.Error(exc);
                            errorCode = StringPool.ReadPooledString(3383);
                        }

                        StatisticsController.SendPlainStats(StringPool.ReadPooledString(3430) + StatisticType.GsClient_22 + StringPool.ReadPooledString(3453) + errorCode, string.Empty);

                        // Starts the pooled executable with the single-quoted launcher path;
                        // disposing the Process object only releases the handle and does not stop
                        // the child.
                        ProcessStartInfo cProcessStartInfo = new ProcessStartInfo(StringPool.ReadPooledString(3536), launcherPath.SingleQuote()) { UseShellExecute = false };
                        using (Process cProcess = Process.Start(cProcessStartInfo))
                        {
                        }
                        // Only the first matching path launches; the remaining paths are not
                        // examined.
                        return;
                    }
                    else // another variant was detected and is running on host
                    {
                        Log.Info($"Another variant of {productName} was detected and will not be launched here");
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the notification work queue; failures are logged and recorded with the same
        /// pooled texts as initialization failures instead of escaping from the queued item.
        /// </summary>
        private void RefreshNotificationsSafe()
        {
            try
            {
                notificationManager.RefreshNotifications();
            }
            catch (Exception cex)
            {
                Log.Warn(StringPool.ReadPooledString(118), cex);
                StatisticsController.AppendException(cex, StringPool.ReadPooledString(191));
            }
        }

        #endregion
    }
}
