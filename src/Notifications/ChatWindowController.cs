/*
 * Runs the chat window: it hosts a WebView page that talks to the app through the IChatBridge
 * members, and it turns remote-client events, router output and window events into page messages,
 * statistics and log entries. Initialize wires up the script environment, the message repository
 * and router, the client event handlers and a hidden status-menu item. WindowDidLoad then builds
 * the WebView, loads the index page and hooks the window events. Messages from the page enter
 * through SendMessage, are recorded and dispatched to the router, and everything bound for the
 * page leaves through RaiseMessageReceived. Show and hide requests go through the shared
 * WindowState object, and actions requested before the page calls Handshake wait in
 * pendingActions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Dynamic;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Util;
using Util.Net;
using Util.Diagnostics;
using Util.Native;
using Util.Threading;
using Util.Cyan;
using Util.IO;
using Util.ResourceManagement;
using Util.Statistics;
using TrayAgent;
using TrayAgent.JsApi;
using Chat.ViewModels;
using MonoMac.AppKit;
using MonoMac.CoreGraphics;
using MonoMac.Foundation;
using MonoMac.WebKit;


namespace Notifications
{
	/// <summary>
	/// The Register attribute exposes this class to the Objective-C runtime under the given name,
	/// so nib files and native code can create it.
	/// </summary>
	[MonoMac.Foundation.Register ("ChatWindowController")]
	public class ChatWindowController : NSWindowController, IChatBridge
	{
		// Called when created from unmanaged code
		public ChatWindowController(IntPtr handle) : base(handle)
		{
			// Each of the three constructors ends in Initialize, so the wiring is the same however
			// the controller is created.
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public ChatWindowController(NSCoder coder) : base(coder)
		{
			Initialize();
		}
		
		/// <summary>
		/// Passes a pooled string to the base constructor as the window nib name.
		/// </summary>
		public ChatWindowController() : base(StringPool.ReadPooledString(42234))
		{
			Initialize();
		}
		
		private void Initialize()
		{
			// app must be set first, because App, read below for the command handler and the
			// client events, returns this field.
			app = MainApplication.Current;
			bridge = new ScriptEnvironment(new ScriptApplication(app, this));
			// The repository is created before the router because the router is built around it.
			messageRepository = new MessageRepository();
			messageRouter = new MessageRouter(messageRepository);
			// Output from the router goes back to the page through OnRouterMessageReceived,
			// SendMessageToPage and RaiseMessageReceived.
			messageRouter.MessageReceived += new EventHandler<MessageEventArgs>(OnRouterMessageReceived);
			messageRouter.RegisterCommandHandler(new TeamViewerCommandHandler(App.TeamViewerClient));
			messageRouter.RegisterCommandHandler(new ChatMenuHandler(this));
			// Starts from an empty state; OnChatStateChanged later replaces it only when the State
			// value differs.
			chatState = WindowState.CreateEmptyState(this);
			TeamViewer teamViewer = App.TeamViewerClient;
			teamViewer.StateChanged += new EventHandler<TeamViewerStateChangedEventArgs>(OnTeamViewerStateChanged);
			teamViewer.CommandProcessing += new EventHandler<TeamViewerCommandEventArgs>(OnTeamViewerCommandProcessing);
			teamViewer.CommandProcessed += new EventHandler<TeamViewerCommandEventArgs>(OnTeamViewerCommandProcessed);
			teamViewer.UserIdChanged += new EventHandler<TeamViewerUserIdEventArgs>(OnTeamViewerUserIdChanged);
			// The menu item is created even when AppDelegate.StatusMenu is null; it is then simply
			// not added to any menu.
			CreateChatMenuItem();
		}
		
		//strongly typed window accessor
		public new ChatWindow Window {
			get {
				// The cast throws InvalidCastException if the loaded window is not a ChatWindow.
				return (ChatWindow)base.Window;
			}
		}

		/// <summary>
		/// Set by SaveWindowInfo and read by LogDesktopWindows as the window to list others above;
		/// it is static, so the most recent save from any controller wins.
		/// </summary>
		public static int LastWindowNumber;

		public AppDelegate AppDelegate {
			get {
				return (AppDelegate)NSApplication.SharedApplication.Delegate;
			}
		}
		
		public NSApplication SharedApplication {
			get {
				return NSApplication.SharedApplication;
			}
		}

		private MainApplication app;
		internal MainApplication App {
			get {
				return app;
			}
		}

		private ScriptEnvironment bridge;
		internal ScriptEnvironment Bridge {
			get {
				return bridge;
			}
		}

		private MessageRouter messageRouter;
		private MessageRepository messageRepository;
		private WindowState chatState;
		private NSMenuItem chatMenuItem;
		/// <summary>
		/// Fallback page address, used by WindowDidLoad unless chatIndexUrl holds a non-blank
		/// value.
		/// </summary>
		private static string defaultIndexUrl = StringPool.ReadPooledString(42255);
		/// <summary>
		/// A value of -1 means the persisted screenshot count has not been read yet, and
		/// SendScreenshot loads it on first use; being static, the count is shared by all
		/// controllers in the process.
		/// </summary>
		private static int screenshotCount = -1;
		[ExternalField ("TAChatIndexUrl")]
		private static string chatIndexUrl;
		/// <summary>
		/// Total number of automatic screenshots SendMessage may trigger; at 0 or below none are
		/// taken.
		/// </summary>
		public static int ScreenshotLimit;
		/// <summary>
		/// Cleared the first time SaveWindowInfo sees a positive window number, so
		/// ActivateRunningProduct runs at most once per controller.
		/// </summary>
		public bool firstShow = true;
		
		public override void WindowDidLoad()
		{
			base.WindowDidLoad();
			WebView webView = new WebView();
			// The web view fills the content view and resizes with it in both directions.
			webView.Frame = Window.ContentView.Frame;
			webView.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
			webView.DrawsBackground = true;
			webView.UIGetFrame = GetEmptyFrame;
			webView.FrameLoadDelegate = new FrameLoadDelegate(this);
			webView.MainFrame.FrameView.AllowsScrolling = false;

			// The page's right-click menu is suppressed unless WebKit developer extras are
			// enabled.
			if (!CyanApplication.SharedApplication.ShouldEnableWebKitDeveloperExtras)
			{
				webView.UIGetContextMenuItems = GetNoContextMenuItems;
			}
			// The shared URL cache is emptied before loading, so the page is not served from
			// earlier cached responses.
			NSUrlCache.SharedCache.RemoveAllCachedResponses();
			string url = ChatWindowController.defaultIndexUrl;
			// A blank or whitespace chatIndexUrl keeps the default address; any other value
			// replaces it before FormatUrl runs.
			if (!string.IsNullOrWhiteSpace(chatIndexUrl))
			{
				url = chatIndexUrl;
			}
			url = CyanApplication.SharedApplication.FormatUrl(url, false);
			Log.Info(StringPool.ReadPooledString(37537) + url);

			webView.MainFrame.LoadRequest(new NSUrlRequest(new NSUrl(url)));
			Window.ContentView.AddSubview(webView);
			// These subscriptions live here rather than in Initialize because they need the loaded
			// Window; each call to WindowDidLoad adds them again.
			AppDelegate.SignedIn += new EventHandler<EventArgs>(OnSignedIn);
			ChatWindow window = Window;
			
			window.DidMoved += new EventHandler(OnWindowMoved);
			window.DidBecomeMain += new EventHandler(OnWindowBecameMain);
			window.DidResize += new EventHandler(OnWindowResized);
			window.DidMiniaturize += new EventHandler(OnWindowMiniaturized);
			window.DidDeminiaturize += new EventHandler(OnWindowDeminiaturized);
			window.DidEnterFullScreen += new EventHandler(OnWindowEnteredFullScreen);
			window.DidExitFullScreen += new EventHandler(OnWindowExitedFullScreen);
		}
		
		/// <summary>
		/// Sends the page an event built from an empty view model; ShowWhenReady either calls this
		/// directly or queues it until Handshake.
		/// </summary>
		private void NotifyChatOpened()
		{
			if (verboseLogging)
			{
				Log.Info(StringPool.ReadPooledString(37568));
			}
			EmptyEventArgsViewModel viewModel = new EmptyEventArgsViewModel();
			MessageInfo message = EventMessageFactory.CreateEventMessage(viewModel, LoadPhase.Done);
			RaiseMessageReceived(message);
		}
		
		/// <summary>
		/// Reports the client's old and new state to the page as strings; the user id is sent as an
		/// empty string when the client has no UserId.
		/// </summary>
		private void OnTeamViewerStateChanged(object sender, TeamViewerStateChangedEventArgs e)
		{
			TeamViewer teamViewer = (TeamViewer)sender;
			string userId = (teamViewer.UserId != null ? teamViewer.UserId.Id : string.Empty);
			TvStateChangedEventArgsViewModel viewModel = new TvStateChangedEventArgsViewModel
			{
				UserId = userId,
				OldState = e.OldState.ToString(),
				NewState = e.NewState.ToString()
			};
			MessageInfo message = EventMessageFactory.CreateEventMessage(viewModel, LoadPhase.Ready);
			if (verboseLogging)
			{
				Log.Info<string, TeamViewerState, TeamViewerState>(StringPool.ReadPooledString(37631), userId, e.NewState, e.OldState);
			}
			RaiseMessageReceived(message);
		}

		/// <summary>
		/// Shared by the command-processing and command-processed handlers; only the status string
		/// passed in differs between them.
		/// </summary>
		private void SendCommandStatus(string status, string command)
		{
			if (verboseLogging)
			{
				Log.Info<string, string>(StringPool.ReadPooledString(37805), status, command);
			}
			TvCommandStatusChangedEventArgsViewModel viewModel = new TvCommandStatusChangedEventArgsViewModel
			{
				Status = status,
				Command = command
			};
			MessageInfo message = EventMessageFactory.CreateEventMessage(viewModel, LoadPhase.Failed);
			RaiseMessageReceived(message);
		}
		
		private void OnTeamViewerUserIdChanged(object sender, TeamViewerUserIdEventArgs e)
		{
			if (verboseLogging)
			{
				Log.Info<string>(StringPool.ReadPooledString(37957), e.UserId.Id);
			}
			TvUserIdChangedEventArgsViewModel viewModel = new TvUserIdChangedEventArgsViewModel
			{
				Id = e.UserId.Id
			};
			MessageInfo message = EventMessageFactory.CreateEventMessage(viewModel, LoadPhase.Retrying);
			RaiseMessageReceived(message);
		}
		
		/// <summary>
		/// Every message bound for the page ends here: client events, router output and
		/// SendMessageToPage all arrive through this method. Raise takes the event by ref so that
		/// it reads the current subscriber list, and each message also counts as user activity.
		/// </summary>
		private void RaiseMessageReceived(MessageInfo message)
		{
			if (verboseLogging)
			{
				Log.Info(StringPool.ReadPooledString(38103), new object[] { message.Id, message.Status, message.SenderType, message.SubType, message.Type, message.Body });
			}
			ChatMessageEventArgs args = new ChatMessageEventArgs(message);
			args.Raise(this, ref MessageReceived);
			AppStatistics.TrackUserActivity(true);
		}
		
		/// <summary>
		/// This raises the UnreadMessageCountChanged event, so its subscribers are notified on
		/// every unread count change.
		/// </summary>
		private void RaiseUnreadCountChanged()
		{
			if (verboseLogging)
			{
				Log.Info(StringPool.ReadPooledString(38315));
			}
			EventArgs.Empty.Raise(this, ref UnreadMessageCountChanged);
		}
		
		/// <summary>
		/// The item starts hidden, and SetTrayMenuHidden works on it even if it never made it into
		/// a menu.
		/// </summary>
		private void CreateChatMenuItem()
		{
			chatMenuItem = new NSMenuItem(MenuTitles.Chat.AsString(), new EventHandler(OnChatMenuItemClicked));
			chatMenuItem.Hidden = true;
			StatusMenuController statusMenu = AppDelegate.StatusMenu;
			if (statusMenu != null)
			{
				AppDelegate.StatusMenu.AddMenuItem(chatMenuItem);
			}
		}
		
		internal void SetTrayMenuHidden(bool hidden)
		{
			if (verboseLogging)
			{
				Log.Info<bool>(StringPool.ReadPooledString(38410), hidden);
			}
			if (chatMenuItem.Hidden == hidden)
			{
				return;
			}
			chatMenuItem.Hidden = hidden;
		}
		
		/// <summary>
		/// Holds actions deferred until the page calls Handshake; ShowWhenReady fills it while the
		/// window is not loaded, and Handshake runs the actions in order and then clears the list.
		/// </summary>
		private List<Action> pendingActions = new List<Action>();
		
		/// <summary>
		/// Holds messages counted as unread until FlushMessages runs; the field is readonly, so the
		/// list is only cleared and never swapped for a new one.
		/// </summary>
		private readonly List<MessageInfo> unreadMessages = new List<MessageInfo>();
		
		/// <summary>
		/// Each call raises UnreadMessageCountChanged once; for example, three calls give three
		/// events, and GetUnreadMessages then returns 3 messages.
		/// </summary>
		internal void EnqueueMessage(MessageInfo message)
		{
			if (verboseLogging)
			{
				Log.Info(StringPool.ReadPooledString(38505), new object[] { message.Id, message.Status, message.SenderType, message.SubType, message.Type, message.Body });
			}
			unreadMessages.Add(message);
			RaiseUnreadCountChanged();
			AppStatistics.TrackUserActivity(true);
		}
		
		internal void FlushMessages()
		{
			// Returns early on an empty list, so no change event fires when nothing was cleared.
			if (unreadMessages.Count == 0)
			{
				return;
			}
			if (verboseLogging)
			{
				Log.Info<int>(StringPool.ReadPooledString(38717), unreadMessages.Count);
			}
			unreadMessages.Clear();
			RaiseUnreadCountChanged();
		}
		
		/// <summary>
		/// Only State is compared: a new WindowState with the same State but a different Reason is
		/// dropped, and chatState keeps the old object.
		/// </summary>
		internal void OnChatStateChanged(WindowState newState)
		{
			if (newState.State == chatState.State)
			{
				return;
			}
			// The old state is captured before chatState is overwritten so the log line can show
			// both values.
			string oldState = chatState.State.ToString();
			chatState = newState;
			ChatStateChangedEventArgs args = new ChatStateChangedEventArgs(chatState.State);
			args.Raise(this, ref StateChanged);
			Log.Info<string, string, string>(StringPool.ReadPooledString(38842), chatState.State.ToString(), oldState, chatState.Reason);
			App.StatisticsController.Append(EventKey.Handler, StringPool.ReadPooledString(568), EventParameter.State, chatState.State.ToString(), EventParameter.Reason, chatState.Reason);
			// Only a change into Visible also sends an info message through Chat_SendInfoMsg.
			if (newState.State == ChatState.Visible)
			{
				CyanApplication.Chat_SendInfoMsg(StringPool.ReadPooledString(38986), StringPool.ReadPooledString(3616));
			}
		}
		
		public event EventHandler<ChatStateChangedEventArgs> StateChanged;

		public event EventHandler<ChatMessageEventArgs> MessageReceived;

		public event EventHandler<EventArgs> UnreadMessageCountChanged;
		
		public ChatState CurrentChatState {
			get {
				return chatState.State;
			}
		}
		
		bool IChatBridge.VerboseLogging
		{
			get {
				return verboseLogging;
			}
		}
		
		/// <summary>
		/// Any exception while reading the version is logged, and the page gets an empty string
		/// instead.
		/// </summary>
		string IChatBridge.AppVersion
		{
			get {
				try
				{
					return MainApplication.Current.Settings.Version.ToString();
				}
				catch (Exception e)
				{
					Log.Error(e);
				}
				return string.Empty;
			}
		}
		
		/// <summary>
		/// Uses the same fallback as AppVersion: errors give an empty string.
		/// </summary>
		string IChatBridge.AppConfig
		{
			get {
				try
				{
					return CyanProductInfo.ABSettings.AppConfigNumberStr;
				}
				catch (Exception e)
				{
					Log.Error(e);
				}
				return string.Empty;
			}
		}
		
		/// <summary>
		/// A new UserInfo is built on every read, from the machine serial number and the current
		/// user id.
		/// </summary>
		UserInfo IChatBridge.CurrentUser
		{
			get {
				return new UserInfo
				{
					ComputerId = IOKit.SerialNumber,
					UserId = CurrentUserInfo.UserId.ToString()
				};
			}
		}
		
		MessageInfo[] IChatBridge.GetMessagesAfter(int count, long fromMessageId)
		{
			if (verboseLogging)
			{
				Log.Info<int, long>(StringPool.ReadPooledString(39359), count, fromMessageId);
			}
			// The arguments are passed unchanged, so the paging rules are those of
			// MessageRepository.GetMessages.
			return messageRepository.GetMessages(count, fromMessageId);
		}
		
		MessageInfo[] IChatBridge.GetUnreadMessages()
		{
			if (verboseLogging)
			{
				Log.Info<int>(StringPool.ReadPooledString(39491), unreadMessages.Count);
			}
			// ToArray hands the page a snapshot, so later EnqueueMessage or FlushMessages calls do
			// not change the returned array.
			return unreadMessages.ToArray();
		}
		
		/// <summary>
		/// This is the entry point for everything the page sends. Command, Message and other types
		/// are recorded differently, but every message is then dispatched to the router, and only
		/// Message-type entries can trigger a screenshot.
		/// </summary>
		void IChatBridge.SendMessage(MessageInfo message)
		{
			if (message.Type == MessageType.Command)
			{
				if (verboseLogging)
				{
					Log.Info<EventParameter, string>(StringPool.ReadPooledString(39596), EventParameter.SubType, message.SubType);
				}
				app.StatisticsController.Append(EventKey.Handler, StringPool.ReadPooledString(39721), EventParameter.SubType, message.SubType);
			}
			else if (message.Type == MessageType.Message)
			{
				if (verboseLogging)
				{
					Log.Info(StringPool.ReadPooledString(39752), new object[] { message.Id, message.Status, message.SenderType, message.SubType, message.Type, message.Body });
				}
				else
				{
					// Without verbose logging only the message id is written, keeping the body and
					// sender out of the log.
					Log.Info<long>(StringPool.ReadPooledString(39972), message.Id);
				}

				// An ExpandoObject used through IDictionary gives AppendDict a bag of named fields
				// that can grow one key at a time.
				IDictionary<string, object> dict = new ExpandoObject();
				dict[EventKey.Handler.ToString()] = StringPool.ReadPooledString(40061);
				dict[StringPool.ReadPooledString(40092)] = message.Id;
				dict[StringPool.ReadPooledString(40097)] = message.SenderType.ToString();
				dict[StringPool.ReadPooledString(40118)] = message.Type.ToString();
				dict[StringPool.ReadPooledString(40127)] = message.Status.ToString();
				// Each field is added only when it is not empty.
				if (!string.IsNullOrEmpty(message.Body))
				{
					dict[StringPool.ReadPooledString(40140)] = app.StatisticsController.EscapeForJson(message.Body);
				}
				if (!string.IsNullOrEmpty(message.SenderName))
				{
					dict[StringPool.ReadPooledString(40149)] = app.StatisticsController.EscapeForJson(message.SenderName);
				}
				if (!string.IsNullOrEmpty(message.ServerTime))
				{
					dict[StringPool.ReadPooledString(40170)] = app.StatisticsController.EscapeForJson(message.ServerTime);
				}
				if (!string.IsNullOrEmpty(message.SubType))
				{
					dict[StringPool.ReadPooledString(40191)] = app.StatisticsController.EscapeForJson(message.SubType);
				}
				app.StatisticsController.AppendDict(dict, null, false, false);
				// Only Message-type entries reach chatState.OnMessage.
				chatState.OnMessage(message);
			}
			else if (verboseLogging)
			{
				Log.Info(StringPool.ReadPooledString(40206), new object[] { message.Id, message.Status, message.SenderType, message.SubType, message.Type, message.Body });
			}
			// Dispatch runs for every type after the statistics are written, so router handlers
			// also see messages that were only logged.
			messageRouter.Dispatch(message);
			// With ScreenshotLimit at 0 this block is skipped; otherwise Client and Support
			// senders each map to their own screenshot name, and any other sender gets no
			// screenshot.
			if (ScreenshotLimit > 0 && message.Type == MessageType.Message)
			{
				string screenshotName = null;
				if (message.SenderType == MessageSenderType.Client)
				{
					screenshotName = StringPool.ReadPooledString(40454);
				}
				else if (message.SenderType == MessageSenderType.Support)
				{
					screenshotName = StringPool.ReadPooledString(40467);
				}
				if (screenshotName != null)
				{
					SendScreenshot(screenshotName);
				}
			}
		}
		
		void IChatBridge.CustomerMessageHistoryDone(object messages)
		{
			Log.Info(StringPool.ReadPooledString(40482));
			Log.Info<object>(messages);
		}
		
		/// <summary>
		/// Static and initialised to true; every verbose-only log line in this class checks it.
		/// </summary>
		private static bool verboseLogging = true;
		
		/// <summary>
		/// On first use the persisted count is read, and a missing value leaves -1, which becomes
		/// 0. For example, with ScreenshotLimit 3 and a stored 2, the check passes, the count
		/// becomes 3 and is stored, and a capture starts; the next call returns early because 3
		/// &gt;= 3. Exceptions are logged and swallowed.
		/// </summary>
		private void SendScreenshot(string name)
		{
			try
			{
				if (screenshotCount == -1)
				{
					object storedCount = app.ProductInfo.GetRegistryValue(StringPool.ReadPooledString(40543));
					if (storedCount != null)
					{
						screenshotCount = (int)storedCount;
					}
					if (screenshotCount == -1)
					{
						screenshotCount = 0;
					}
				}
				if (screenshotCount >= ScreenshotLimit)
				{
					return;
				}
				// The count is incremented and persisted before the capture, so a failed capture
				// also uses up one of the allowed screenshots.
				screenshotCount++;
				app.ProductInfo.SetRegistryValue(StringPool.ReadPooledString(40543), screenshotCount, Microsoft.Win32.RegistryValueKind.DWord, true);
				string tag = StringPool.ReadPooledString(40562) + name;
				string error;
				RectangleF bounds;
				CGImage image = CaptureWindow(out bounds, out error);
				// When the capture fails, a screenshot statistics event carrying the error text,
				// or an empty string if none was set, takes the place of the upload.
				if (image == null)
				{
					if (error == null)
					{
						error = string.Empty;
					}
					app.StatisticsController.Append(EventKey.Screenshot, tag, EventParameter.Error, error);
				}
				else
				{
					StartScreenshotUpload(tag, string.Empty, image, false, true, bounds);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}
		
		/// <summary>
		/// Copies the arguments into a ScreenshotSaveTask so that Run, on a thread-pool thread, has
		/// them all; a null image returns without starting a task. Task.Run returns at once, so the
		/// caller does not wait for the save or the upload.
		/// </summary>
		internal void StartScreenshotUpload(string tag, string comment, CGImage image, bool isManual, bool sendUp, RectangleF bounds)
		{
			ScreenshotSaveTask saveTask = new ScreenshotSaveTask();
			saveTask.tag = tag;
			saveTask.comment = comment;
			saveTask.image = image;
			saveTask.isManual = isManual;
			saveTask.sendUp = sendUp;
			saveTask.bounds = bounds;
			saveTask.owner = this;
			if (saveTask.image == null)
			{
				return;
			}
			Task.Run(new Action(saveTask.Run));
		}

		/// <summary>
		/// Records close statistics, then leaves the hiding to chatState.OnHide.
		/// </summary>
		void IChatBridge.Close()
		{
			Log.Info(StringPool.ReadPooledString(40579));
			app.StatisticsController.Append(EventKey.Handler, StringPool.ReadPooledString(40634), EventParameter.Handler, StringPool.ReadPooledString(40661));
			chatState.OnHide();
		}
		
		void IChatBridge.Maximize()
		{
			chatState.OnMinimize();
		}
		
		/// <summary>
		/// Runs the actions queued by ShowWhenReady before the page had loaded; handshakeCount counts
		/// calls, and any count above one is logged.
		/// </summary>
		void IChatBridge.Handshake()
		{
			handshakeCount++;
			if (verboseLogging)
			{
				Log.Info<int>(StringPool.ReadPooledString(40672), pendingActions.Count);
			}
			if (handshakeCount > 1)
			{
				Log.Info<int>(StringPool.ReadPooledString(40749), handshakeCount);
			}
			// With nothing pending the method returns here, so the remote help check below starts
			// only on a handshake that ran at least one action.
			if (pendingActions.Count == 0)
			{
				return;
			}
			foreach (Action action in pendingActions)
			{
				action();
			}
			pendingActions.Clear();
			// The check runs on a task because it sleeps and then makes a blocking HTTP call;
			// Handshake returns without waiting for it.
			Task.Factory.StartNew(new Action(DelayedRemoteHelpCheck));
		}
		
		/// <summary>
		/// Asks a server, keyed by the machine serial number, whether remote help was requested.
		/// Only a response body that parses as a positive integer opens the chat; non-numeric text,
		/// zero and negative numbers do nothing, and any exception is logged with its message.
		/// </summary>
		private void CheckRemoteHelpStatus()
		{
			string serialNumber = IOKit.SerialNumber;
			string url = string.Concat(StringPool.ReadPooledString(40854), string.Format(StringPool.ReadPooledString(40917), serialNumber));
			int statusCode = 0;
			try
			{
				if (verboseLogging)
				{
					Log.Info(url);
				}
				// The second argument is 120; statusCode is filled by ref and only logged.
				string result = Web.HttpGet(url, 120, ref statusCode);
				if (verboseLogging)
				{
					Log.Info<int, string>(StringPool.ReadPooledString(41024), statusCode, result);
				}
				int code;
				if (int.TryParse(result, out code))
				{
					if (code > 0)
					{
						Log.Info<int>(StringPool.ReadPooledString(41107), code);
						// This runs on a task thread, so showing the chat is posted to the main
						// thread context.
						CyanApplication.SharedApplication.MainThreadContext.Post(new Action(OnRemoteHelpRequested));
					}
				}
			}
			catch (Exception e)
			{
				Log.Error(StringPool.ReadPooledString(41182) + e.Message);
			}
		}
		
		void IChatBridge.NavigateTo(string url)
		{
			if (verboseLogging)
			{
				Log.Info<string>(StringPool.ReadPooledString(41223), url);
			}
			App.OpenUrl(url);
		}
		
		/// <summary>
		/// The four Log bridge methods share one pooled format and differ only in severity; text
		/// from the page is dropped unless verboseLogging is set.
		/// </summary>
		void IChatBridge.LogInfo(string text)
		{
			if (verboseLogging)
			{
				Log.Info<string>(StringPool.ReadPooledString(41278), text);
			}
		}
		
		void IChatBridge.LogWarn(string text)
		{
			if (verboseLogging)
			{
				Log.Warn<string>(StringPool.ReadPooledString(41278), text);
			}
		}
		
		void IChatBridge.LogDebug(string text)
		{
			if (verboseLogging)
			{
				Log.Debug<string>(StringPool.ReadPooledString(41278), text);
			}
		}
		
		void IChatBridge.LogError(string text)
		{
			if (verboseLogging)
			{
				Log.Error<string>(StringPool.ReadPooledString(41278), text);
			}
		}
		
		/// <summary>
		/// The phone number is kept only in memory on this controller; GetPhone returns it, or an
		/// empty string before any SavePhone call.
		/// </summary>
		void IChatBridge.SavePhone(string phone)
		{
			Log.Info<string>(StringPool.ReadPooledString(41301), phone);
			savedPhone = phone;
		}
		
		private string savedPhone = string.Empty;
		
		string IChatBridge.GetPhone()
		{
			return savedPhone;
		}
		
		/// <summary>
		/// Counts Handshake calls over the controller's life; nothing in this class resets it.
		/// </summary>
		private int handshakeCount = 0;
		
		/// <summary>
		/// Callback for WebView.UIGetFrame that reports an empty rectangle for any sender.
		/// </summary>
		private static RectangleF GetEmptyFrame(WebView sender)
		{
			return RectangleF.Empty;
		}
		
		/// <summary>
		/// Returns null so the WebView offers no context menu items; it is installed only when
		/// developer extras are off.
		/// </summary>
		private static NSMenuItem[] GetNoContextMenuItems(WebView sender, NSDictionary element, NSMenuItem[] defaultMenuItems)
		{
			return null;
		}
		
		/// <summary>
		/// Does nothing unless the window is visible; otherwise it positions the window through
		/// chatState, then records the window's size and location.
		/// </summary>
		private void OnSignedIn(object sender, EventArgs e)
		{
			if (!Window.IsVisible)
			{
				return;
			}
			chatState.PositionWindow();
			string size = string.Empty;
			string location = string.Empty;
			GetWindowGeometry(Window, out size, out location);
			Log.Info(StringPool.ReadPooledString(42111) + size);
			app.StatisticsController.Append(EventKey.WindowSignedIn, size, EventParameter.WindowSize, string.Empty, EventParameter.WindowLocation, location);
		}
		
		private void OnChatMenuItemClicked(object sender, EventArgs e)
		{
			AppStatistics.TrackUserActivity(true);
			ShowChat();
			App.StatisticsController.Append(EventKey.Handler, StringPool.ReadPooledString(42164), EventParameter.Handler, StringPool.ReadPooledString(42197));
		}
		
		/// <summary>
		/// Pauses for one second after the handshake before checking, blocking only the task
		/// thread.
		/// </summary>
		private void DelayedRemoteHelpCheck()
		{
			System.Threading.Thread.Sleep(1000);
			CheckRemoteHelpStatus();
		}
		
		private void OnRemoteHelpRequested()
		{
			chatState.OnShow();
		}
		
		/// <summary>
		/// CGWindowListCopyWindowInfo follows the Core Foundation copy rule, so the caller owns the
		/// returned array and must release it with CFRelease.
		/// </summary>
		[DllImport("/System/Library/Frameworks/QuartzCore.framework/QuartzCore", EntryPoint = "CGWindowListCopyWindowInfo")]
		private static extern System.IntPtr CopyWindowInfo(CGWindowListOption option, uint relativeToWindow);
		
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
		private static extern void CFRelease(System.IntPtr cf);
		
		private void OnRouterMessageReceived(object sender, MessageEventArgs e)
		{
			SendMessageToPage(e.Message);
		}
		
		/// <summary>
		/// Lets other code push a message to the page along the same path used by client and router
		/// events.
		/// </summary>
		public void SendMessageToPage(MessageInfo message)
		{
			RaiseMessageReceived(message);
		}
		
		private void OnTeamViewerCommandProcessing(object sender, TeamViewerCommandEventArgs e)
		{
			SendCommandStatus(StringPool.ReadPooledString(42071), e.Command.ToString());
		}
		
		private void OnTeamViewerCommandProcessed(object sender, TeamViewerCommandEventArgs e)
		{
			SendCommandStatus(StringPool.ReadPooledString(42092), e.Command.ToString());
		}

		/// <summary>
		/// Returns the captured image, or null with error set to the exception message; bounds
		/// starts empty and is filled by TakeWindowScreen.
		/// </summary>
		internal CGImage CaptureWindow(out RectangleF bounds, out string error)
		{
			bounds = new RectangleF();
			error = null;

			try
			{
				MainThread.EnsureGuiThread();
				return Screensh.TakeWindowScreen(Window, ref bounds, ref error, true, false);
			}
			catch (Exception e)
			{
				Log.Error(e);
				error = e.Message;
			}
			return null;
		}
		
		/// <summary>
		/// Uses chatState.OnShow, the same call made when remote help is requested.
		/// </summary>
		public void ShowChat()
		{
			if (verboseLogging)
			{
				Log.Info(StringPool.ReadPooledString(39025));
			}
			chatState.OnShow();
		}
		
		/// <summary>
		/// Before the window has loaded, the opened notification is queued to run when Handshake
		/// drains the queue; once loaded, the window is enabled and notified at once.
		/// </summary>
		public void ShowWhenReady()
		{
			if (!this.IsWindowLoaded)
			{
				if (verboseLogging)
				{
					Log.Info(StringPool.ReadPooledString(39102));
				}
				pendingActions.Add(new Action(NotifyChatOpened));
				// Each call made before the page loads queues one more NotifyChatOpened, and all
				// of them run when Handshake drains the list.
				Window.Refresh();
			}
			else
			{
				if (verboseLogging)
				{
					Log.Info(StringPool.ReadPooledString(39236));
				}
				chatState.OnEnable();
				NotifyChatOpened();
			}
		}
		
		public void HideChat()
		{
			chatState.OnDisable();
		}
		
		/// <summary>
		/// Publishes the window's position, size and number, plus a reserved value of 0, to an
		/// inter-process file using a pooled format. The first positive window number also triggers
		/// ActivateRunningProduct; any error is logged and swallowed.
		/// </summary>
		private void SaveWindowInfo(NSWindow window)
		{
			try
			{
				LastWindowNumber = window.WindowNumber;
				int reserved = 0;
				string windowInfo = String.Format(
					StringPool.ReadPooledString(41396),
					new object[] {
						window.Frame.Location.X,
						window.Frame.Location.Y,
						window.Frame.Size.Width,
						window.Frame.Size.Height,
						window.WindowNumber,
						reserved
					});
				CyanApplication.Save_InterProcess_File(StringPool.ReadPooledString(41443), null, windowInfo);
				if (window.WindowNumber > 0)
				{
					if (firstShow)
					{
						firstShow = false;
						Log.Info(StringPool.ReadPooledString(41456));
						NotificationActionHandler.ActivateRunningProduct();
					}
				}
				AppStatistics.TrackUserActivity(false);
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}
		
		/// <summary>
		/// Moving the window only logs and marks activity; unlike resizing or becoming main, it
		/// does not save window info.
		/// </summary>
		private void OnWindowMoved(object sender, EventArgs e)
		{
			Log.Info(StringPool.ReadPooledString(41330));
			AppStatistics.TrackUserActivity(false);
		}
		
		/// <summary>
		/// Becoming the main window re-saves the window info, which also updates LastWindowNumber.
		/// </summary>
		private void OnWindowBecameMain(object sender, EventArgs e)
		{
			Log.Info(StringPool.ReadPooledString(41357));
			AppStatistics.TrackUserActivity(false);
			SaveWindowInfo(Window);
		}
		
		/// <summary>
		/// The sender should be an NSNotification whose Object is a ChatWindow; otherwise nothing
		/// is saved, and the statistics still get an empty size and location.
		/// </summary>
		private void OnWindowResized(object sender, EventArgs e)
		{
			AppStatistics.TrackUserActivity(false);
			NSNotification notification = sender as NSNotification;
			string size = string.Empty;
			string location = string.Empty;
			if (notification != null)
			{
				ChatWindow window = notification.Object as ChatWindow;
				if (window != null)
				{
					RectangleF frame = window.Frame;
					Log.Info(string.Format(StringPool.ReadPooledString(41503), frame.X, frame.Y, frame.Width, frame.Height));
					GetWindowGeometry(window, out size, out location);
					SaveWindowInfo(window);
				}
			}
			Log.Info(StringPool.ReadPooledString(41633) + size);
			app.StatisticsController.Append(EventKey.WindowResized, size, EventParameter.WindowSize, string.Empty, EventParameter.WindowLocation, location);
		}
		
		/// <summary>
		/// A 480 by 640 frame gives size "480", the pooled separator, then "640"; location is built
		/// the same way from X and Y. A null window gives empty strings and false.
		/// </summary>
		private bool GetWindowGeometry(NSWindow window, out string size, out string location)
		{
			size = string.Empty;
			location = string.Empty;
			if (window != null)
			{
				SizeF frameSize = SizeF.Empty;
				PointF frameLocation = PointF.Empty;
				frameSize = window.Frame.Size;
				frameLocation = window.Frame.Location;
				size = frameSize.Width.ToString() + StringPool.ReadPooledString(41678) + frameSize.Height.ToString();
				location = frameLocation.X.ToString() + StringPool.ReadPooledString(41678) + frameLocation.Y.ToString();
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Minimized and FullScreen are separate bits in windowState: |= sets one and &amp;= ~
		/// clears it without touching the other.
		/// </summary>
		private void OnWindowMiniaturized(object sender, EventArgs e)
		{
			AppStatistics.TrackUserActivity(false);
			Window.windowState |= MainWindowStates.Minimized;
			Log.Info(StringPool.ReadPooledString(41849));
			app.StatisticsController.Append(EventKey.WindowMiniaturized, EventParameter.WindowSize.ToString());
		}
		
		private void OnWindowDeminiaturized(object sender, EventArgs e)
		{
			AppStatistics.TrackUserActivity(false);
			Window.windowState &= ~MainWindowStates.Minimized;
			Log.Info(StringPool.ReadPooledString(41900));
			app.StatisticsController.Append(EventKey.WindowDeminiaturized, EventParameter.WindowSize.ToString());
		}
		
		private void OnWindowEnteredFullScreen(object sender, EventArgs e)
		{
			AppStatistics.TrackUserActivity(false);
			Window.windowState |= MainWindowStates.FullScreen;
			Log.Info(StringPool.ReadPooledString(41955));
			app.StatisticsController.Append(EventKey.WindowEnterFullScreen, EventParameter.WindowSize.ToString());
		}
		
		private void OnWindowExitedFullScreen(object sender, EventArgs e)
		{
			AppStatistics.TrackUserActivity(false);
			Window.windowState &= ~MainWindowStates.FullScreen;
			Log.Info(StringPool.ReadPooledString(42014));
			app.StatisticsController.Append(EventKey.WindowExitFullScreen, EventParameter.WindowSize.ToString());
		}
		
		/// <summary>
		/// Carries the arguments from StartScreenshotUpload into Run on a pool thread; owner gives
		/// Run access to App.
		/// </summary>
		private sealed class ScreenshotSaveTask
		{
			internal string tag;
			internal string comment;
			internal CGImage image;
			internal bool isManual;
			internal bool sendUp;
			internal RectangleF bounds;
			internal ChatWindowController owner;

			internal void Run()
			{
				string result = owner.App.SaveAndUpScreen_Task(tag, comment, image, isManual, sendUp, bounds);
				string info;
				// A non-empty result has a pooled prefix stripped when present and is otherwise
				// used as is; a null or empty result is replaced by a pooled fallback, and the
				// outcome is sent as an info message.
				if (!string.IsNullOrEmpty(result))
				{
					if (result.StartsWith(StringPool.ReadPooledString(78412)))
					{
						info = result.Substring(StringPool.ReadPooledString(78412).Length);
					}
					else
					{
						info = result;
					}
				}
				else
				{
					info = StringPool.ReadPooledString(78419);
				}
				CyanApplication.Chat_SendInfoMsg(StringPool.ReadPooledString(78462), info);
			}
		}
		
		/// <summary>
		/// Lists on-screen windows above LastWindowNumber, leaving out desktop elements. For each
		/// window, it logs every entry only when the value under one pooled key, formatted with a
		/// pooled format, equals one of two pooled strings. A window without that key leaves
		/// sharingState null for the comparison.
		/// </summary>
		public static void LogDesktopWindows()
		{
			System.IntPtr windowListHandle = CopyWindowInfo(CGWindowListOption.ExcludeDesktopElements | CGWindowListOption.OnScreenAboveWindow | CGWindowListOption.OnScreenOnly, (uint)ChatWindowController.LastWindowNumber);
			NSArray windowList = global::MonoMac.ObjCRuntime.Runtime.GetNSObject<NSArray>(windowListHandle);
			NSDictionary[] windows = NSArray.FromArray<NSDictionary>(windowList);
			// The copied list is owned by the caller; the wrapper keeps its own reference.
			CFRelease(windowListHandle);
			Log.Info(StringPool.ReadPooledString(41681));
			foreach (NSDictionary windowInfo in windows)
			{
				string sharingState = null;
				foreach (KeyValuePair<NSObject, NSObject> entry in windowInfo)
				{
					// Keys are compared through ToString, and the search stops at the first match.
					if (entry.Key.ToString() == StringPool.ReadPooledString(41776))
					{
						sharingState = string.Format(StringPool.ReadPooledString(24325), entry.Value);
						break;
					}
				}
				if (sharingState != StringPool.ReadPooledString(3924) && sharingState != StringPool.ReadPooledString(1050))
				{
					continue;
				}
				Log.Info(StringPool.ReadPooledString(41813));
				foreach (KeyValuePair<NSObject, NSObject> entry in windowInfo)
				{
					Log.Info(string.Format(StringPool.ReadPooledString(41834), entry.Key, entry.Value));
				}
			}
		}
	}
}
