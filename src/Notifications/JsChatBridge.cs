/*
 * Publishes a chat bridge to JavaScript as the JsChat object. Its properties and methods read or
 * call the wrapped IChatBridge, mostly converting between Foundation objects and .NET types
 * through the base class's Call helpers. Traffic runs both ways: page calls go straight to the
 * bridge, while the constructor subscribes to three bridge events whose handlers re-raise them as
 * page events. History loading runs on the thread pool and answers the page with a JSON string.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using MonoMac.ObjCRuntime;
using MonoMac.Foundation;
using MonoMac.AppKit;
using Util;
using Util.Net;
using Util.Scripting.JavaScript;
using Util.MonoMac.WebKit;
using TrayAgent.JsApi;
using UserInfo = TrayAgent.JsApi.UserInfo;

namespace Notifications
{
	/// <summary>
	/// Exposes an IChatBridge to the page as the JsChat object and forwards its StateChanged,
	/// MessageReceived and UnreadMessageCountChanged events as page events.
	/// </summary>
	[JsClass("JsChat")]
	sealed class JsChatBridge : CNJsObject
	{
		readonly IChatBridge bridge;

		public JsChatBridge( IChatBridge chatBridge )
		{
			Check.ArgumentNotNull( chatBridge, StringPool.ReadPooledString( 37512 ) );
			bridge = chatBridge;
			// Subscribing before the page has read any event property is harmless, because each
			// Raise method skips an event whose field is still null.
			bridge.StateChanged += OnBridgeStateChanged;
			bridge.MessageReceived += OnBridgeMessageReceived;
			bridge.UnreadMessageCountChanged += OnBridgeUnreadMessageCountChanged;
		}

		/// <summary>
		/// GetChatState reads the bridge's current state on every access, so the page never sees a
		/// cached value.
		/// </summary>
		[JsProperty( "state", ReturnType = typeof( ChatState ) ), Connect( "state" )]
		NSNumber StateValue { get { return Call<ChatState, NSNumber>( GetChatState ); } }

		[JsProperty( "userInfo", ReturnType = typeof( UserInfo ) ), Connect( "userInfo" )]
		NSString UserInfoValue { get { return Call<UserInfo, NSString>( GetCurrentUser ); } }

		[JsProperty( "dbgVerbose_Chat", ReturnType = typeof( int ) ), Connect( "dbgVerbose_Chat" )]
		NSNumber DebugVerbose {
			get {
				// The page sees 1 while the bridge logs verbosely and 0 otherwise.
				if ( bridge.VerboseLogging ) {
					return NSNumber.FromInt32( 1 );
				} else {
					return NSNumber.FromInt32( 0 );
				}
			}
		}

		[JsProperty( "appVersion", ReturnType = typeof( string ) ), Connect( "appVersion" )]
		NSString AppVersion {
			// A null version, like a null config below, reaches the page as an empty string rather
			// than null.
			get { return (NSString)( bridge.AppVersion ?? string.Empty ); }
		}

		[JsProperty( "appConfig", ReturnType = typeof( string ) ), Connect( "appConfig" )]
		NSString AppConfig {
			get { return (NSString)( bridge.AppConfig ?? string.Empty ); }
		}

		[JsMethod( "handleMessage:a1" )]
		void HandleMessage( [JsParameter( "messageInfo", typeof( MessageInfo ) )] NSObject messageInfo )
		{
			Call<MessageInfo>( bridge.SendMessage, messageInfo );
		}

		[JsMethod( "getCustomerMessageHistory_Done:a1" )]
		void OnCustomerMessageHistoryDone( [JsParameter( "messages", typeof( object ) )] NSObject messages )
		{
			// The page declares this parameter as object, but Call converts it as MessageInfo
			// before it reaches the bridge.
			Call<MessageInfo>( bridge.CustomerMessageHistoryDone, messages );
		}

		[JsMethod( "close" )]
		void CloseChat()
		{
			bridge.Close();
		}

		[JsMethod( "maximize" )]
		void Maximize()
		{
			bridge.Maximize();
		}

		[JsMethod( "openUrl:" )]
		void OpenUrl( [JsParameter( "url", typeof( string ) )] NSObject url )
		{
			Call<string>( bridge.NavigateTo, url );
		}

		[JsMethod( "handshake" )]
		void Handshake()
		{
			bridge.Handshake();
		}

		[JsMethod( "getUnreadMessages", ReturnType = typeof( MessageInfo[] ) )]
		NSString GetUnreadMessages()
		{
			return Call<MessageInfo[], NSString>( bridge.GetUnreadMessages );
		}

		[JsMethod( "loadHistory:a1:a2:a3:a4" )]
		void LoadHistory(
			  [JsParameter( "chunkSize", typeof( int ) )] NSObject chunkSize
			, [JsParameter( "fromMessageId", typeof( long ) )] NSObject fromMessageId
			, [JsParameter( "onFulfilled(infos)", typeof( Action<MessageInfo[]> ) )] NSObject onFulfilled
			, [JsParameter( "onRejected(error)", typeof( Action<string> ) )] NSObject onRejected )
		{
			// The page supplies two callbacks, but LoadHistoryAsync takes a single Action<string>;
			// pairing them is left to the base class's CallAsync.
			CallAsync<int, long, Action<string>>( LoadHistoryAsync, chunkSize, fromMessageId, onFulfilled, onRejected );
		}

		/// <summary>
		/// Runs the blocking GetMessagesAfter on the thread pool so the caller is not held, then
		/// serializes the array to JSON and passes that string to callback; if the fetch throws,
		/// the exception leaves through the await and callback is not invoked.
		/// </summary>
		async Task LoadHistoryAsync( int chunkSize, long fromMessageId, Action<string> callback )
		{
			MessageInfo[] messages = await Task.Run<MessageInfo[]>( () => bridge.GetMessagesAfter( chunkSize, fromMessageId ) );
			callback( JsonHelper.Serialize( messages ) );
		}

		[Connect( "onChatStateChanged" ), JsEvent( "onChatStateChanged", ArgType = typeof( ChatState ) )]
		CNJsEvent<NSNumber> ChatStateChangedEvent {
			get { return GetOrCreateEvent( ref chatStateChangedEvent ); }
		}
		CNJsEvent<NSNumber> chatStateChangedEvent;

		/// <summary>
		/// The null-conditional call makes raising a no-op until the ChatStateChangedEvent getter
		/// has filled the field through its ref. The enum goes out as its integer value; a state
		/// whose underlying value is 2 reaches the page as 2.
		/// </summary>
		void RaiseChatStateChanged( ChatState state )
		{
			chatStateChangedEvent?.Raise( (NSNumber)(int)state );
		}

		[Connect( "onMessageReceived" ), JsEvent( "onMessageReceived" )]
		CNJsDataEvent<MessageInfo> MessageReceivedEvent {
			get { return GetOrCreateDataEvent( ref messageReceivedEvent ); }
		}
		CNJsDataEvent<MessageInfo> messageReceivedEvent;

		/// <summary>
		/// Follows the same lazy rule: nothing is raised until the page has read onMessageReceived.
		/// </summary>
		void RaiseMessageReceived( MessageInfo info )
		{
			messageReceivedEvent?.Raise( info );
		}

		[Connect( "onUnreadMessageCountChanged" ), JsEvent( "onUnreadMessageCountChanged" )]
		CNJsEvent<CNJsEventArgs> UnreadMessageCountChangedEvent {
			get { return GetOrCreateEvent( ref unreadMessageCountChangedEvent ); }
		}
		CNJsEvent<CNJsEventArgs> unreadMessageCountChangedEvent;

		/// <summary>
		/// Carries no payload; the page can call getUnreadMessages to fetch the current set.
		/// </summary>
		void RaiseUnreadMessageCountChanged()
		{
			unreadMessageCountChangedEvent?.Raise();
		}

		[JsMethod( "logInfo:" )]
		void LogInfo( [JsParameter( "msg", typeof( string ) )] NSObject msg )
		{
			if ( msg == null ) {
				bridge.LogInfo( StringPool.ReadPooledString( 37011 ) );
				return;
			}
			if ( msg.Class.Name == StringPool.ReadPooledString( 37052 ) ) {
				bridge.LogInfo( StringPool.ReadPooledString( 37077 ) );
				return;
			}
			Call<string>( bridge.LogInfo, msg );
		}

		[JsMethod( "logWarn:" )]
		void LogWarn( [JsParameter( "msg", typeof( string ) )] NSObject msg )
		{
			if ( msg == null ) {
				bridge.LogInfo( StringPool.ReadPooledString( 37128 ) );
				return;
			}
			if ( msg.Class.Name == StringPool.ReadPooledString( 37052 ) ) {
				bridge.LogInfo( StringPool.ReadPooledString( 37169 ) );
				return;
			}
			Call<string>( bridge.LogWarn, msg );
		}

		[JsMethod( "logDebug:" )]
		void LogDebug( [JsParameter( "msg", typeof( string ) )] NSObject msg )
		{
			if ( msg == null ) {
				bridge.LogInfo( StringPool.ReadPooledString( 37220 ) );
				return;
			}
			if ( msg.Class.Name == StringPool.ReadPooledString( 37052 ) ) {
				bridge.LogInfo( StringPool.ReadPooledString( 37263 ) );
				return;
			}
			Call<string>( bridge.LogDebug, msg );
		}

		[JsMethod( "logError:" )]
		void LogError( [JsParameter( "msg", typeof( string ) )] NSObject msg )
		{
			if ( msg == null ) {
				bridge.LogInfo( StringPool.ReadPooledString( 37316 ) );
				return;
			}
			if ( msg.Class.Name == StringPool.ReadPooledString( 37052 ) ) {
				bridge.LogInfo( StringPool.ReadPooledString( 37359 ) );
				return;
			}
			Call<string>( bridge.LogError, msg );
		}

		[JsMethod( "savePhone:" )]
		void SavePhone( [JsParameter( "phone", typeof( string ) )] NSObject phone )
		{
			// Applies the log methods' guards here too: a rejected phone is not saved, and only an
			// info note is logged.
			if ( phone == null ) {
				bridge.LogInfo( StringPool.ReadPooledString( 37412 ) );
				return;
			}
			if ( phone.Class.Name == StringPool.ReadPooledString( 37052 ) ) {
				bridge.LogInfo( StringPool.ReadPooledString( 37457 ) );
				return;
			}
			Call<string>( bridge.SavePhone, phone );
		}

		[JsMethod( "getPhone", ReturnType = typeof( string ) )]
		NSString GetPhone()
		{
			// Unlike appVersion, no empty-string substitution happens here; the bridge's result is
			// cast directly.
			return (NSString)bridge.GetPhone();
		}

		/// <summary>
		/// Within this class, these three handlers are the only link from bridge events to page
		/// events. Each forwards its event's payload, except the unread-count change, which carries
		/// none.
		/// </summary>
		private void OnBridgeStateChanged( object sender, ChatStateChangedEventArgs e ) { RaiseChatStateChanged( e.State ); }
		private void OnBridgeMessageReceived( object sender, ChatMessageEventArgs e ) { RaiseMessageReceived( e.Message ); }
		private void OnBridgeUnreadMessageCountChanged( object sender, EventArgs e ) { RaiseUnreadMessageCountChanged(); }
		private ChatState GetChatState() { return bridge.CurrentChatState; }
		private UserInfo GetCurrentUser() { return bridge.CurrentUser; }
	}
}
