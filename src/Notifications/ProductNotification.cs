using System;
using System.Collections.Specialized;
using System.Drawing;

using Util;
using Util.ResourceManagement;
using Util.Scripting.JavaScript;
using Util.Statistics;

using TrayAgent.Notifications;


namespace Notifications
{
    /// <summary>
    /// NotifcationMessage variety that is designed to display
    /// web interface in notification window.
    /// </summary>
    class ProductNotification : Notification
    {
        long messageId;
        public NameValueCollection QueryValues;
        string _browseUrl;
        string _url;
        string _windowTitle;
        string jdat;
        string _browseUrlValue;
        NotificationAction command;
        string commandName;
        string commandElementId;
        SizeF _size = SizeF.Empty;

        #region Construction

        /// <summary>
        /// Constructor for web notification message. The message is displayed
        /// in notification window in a panel beneath header and title, and is
        /// filled by a web control. This control is used to browse the URL-
        /// specified web page.
        /// </summary>
        /// <param name="widget">
        /// A widget that the notification window is tied to.
        /// </param>
        /// <param name="caption">
        /// Notification window caption bar text.
        /// </param>
        /// <param name="browseUrl">
        /// A valid URL which is used to browse the content. Opaque to this class.
        /// </param>
        /// <param name="id">
        /// ID of a notification message.
        /// </param>
        /// <param name="url">
        /// If specified the body text of this notification message is a
        /// hyper-link. This string indicates the URL it navigates to.
        /// </param>
        public ProductNotification(
                WebNotificationAgent widget,
                string caption,
                string browseUrl,
                long id, 
                string url)
            : base(
                widget, 
                NotificationKind.Agent, 
                caption, 
                string.Empty,
                string.Empty)
        {
            // Checking arguments here to enhance debugability.
            Check.ArgumentNotWhiteSpace(browseUrl, "browseUrl");
            
            messageId = id;
            _browseUrl = browseUrl;
            _url = url;
        }

        #endregion

        WebNotificationAgent ClrProvider
        {
            get { return Channel as WebNotificationAgent; }
        }

        public bool ContainsKey(string key)
        {
            return QueryValues != null && QueryValues[key] != null;
        }

        /// <summary>
        /// Is native chat control activated.
        /// </summary>
        public bool HasEntry
        {
            get { return ContainsKey("gsClrCreateChat"); }
        }

        /// <summary>
        /// Is native friends control enabled.
        /// </summary>
        public bool HasSecondaryEntry
        {
            get { return ContainsKey("gsClrCreateFriendsWidget"); }
        }

        public string ShortPath
        {
            // We only show URL suffix, not the GUID or session
            // ID in it to make things secure.
            get
            {
                // Any parse or segment failure is logged and yields null rather than throwing to
                // the caller.
                try
                {
                    var uri = new Uri(_browseUrl);
                    int count = uri.Segments.Length;
                    if (count > 1)
                        return uri.Segments[count - 2] + uri.Segments[count - 1];
                    // Only the root path "/" gives one segment, and then the result is "/".
                    if (count == 1)
                        return uri.Segments[count - 1];
                }
                catch (Exception exc) { Util.IO.Log.Error(exc); }
                return null;
            }
        }

        /// <summary>
        /// The URL of the content to browse.
        /// </summary>
        public string Url
        {
            get { return _browseUrl; }
        }

        /// <summary>
        /// The URL to browse if the notification message is left-clicked.
        /// </summary>
        public string ProductUrl
        {
            get {
                // The version string is passed to FormatUrl as its first argument, always with a
                // null second argument.
                string version = AppUpdateChecker.GetCurrentVersionString();
                string cyan_url = Util.Cyan.CyanProductInfo.FormatUrl(version, null, _browseUrl);

                var info = Util.Cyan.CyanProductInfo.Current;
                if (info != null && info.AppInfo != null) {
                    if (info.AppInfo.ChangeSetNumber != null) {
                        // Parameters are appended with "&", which assumes FormatUrl already
                        // returned a query string.
                        cyan_url += "&cs_num=" + info.AppInfo.ChangeSetNumber;
                    }
                }
                var manager = Agent.notificationManager;
                // The browser version is added only when the remoting service exists and reports a
                // loaded label.
                if (manager != null && manager.LoadedLabel != null) {
                    cyan_url += "&browser_vsn=" + manager.LoadedLabel;
                }

                // _url is appended without a separator, so it must carry its own leading "&" or
                // path text.
                if (!string.IsNullOrEmpty(_url))
                    return cyan_url + _url;
                return cyan_url;
            }
        }

        /// <summary>
        /// Optional window title such as chat.
        /// </summary>
        public string WindowTitle
        {
            get { return _windowTitle; }
            set { _windowTitle = value; }
        }

        /// <summary>
        /// ID of the notification message.
        /// </summary>
        public override long SortOrder { get { return messageId; } }

        /// <summary>
        /// Size of the notification window (including browser).
        /// </summary>
        public SizeF WindowSize {
            // An unset size falls back to the large message size, so the getter never returns an
            // empty size.
            get { return _size.IsEmpty
                    ? TrayAgent.Sizes.LargeMessageSize.AsSizeF()
                    : _size; }
            set {
                // Empty sizes are rejected here, because an empty _size is what marks the size as
                // unset.
                Check.Argument(value, "value", sz=>!sz.IsEmpty);
                _size = value;
            }
        }

        /// <summary>
        /// JS Application Data.
        /// </summary>
        public string JDat
        {
            get { return jdat; }
            set { jdat = value; }
        }

        /// <summary>
        /// Browse URL.
        /// </summary>
        public string BrowseUrl
        {
            get { return _browseUrlValue; }
            set { _browseUrlValue = value; }
        }

        public NotificationAction Command
        {
            get { return command; }
            set { command = value; }
        }

        public string CommandName
        {
            get { return commandName; }
            set { commandName = value; }
        }

        public string CommandElementId
        {
            get { return commandElementId; }
            set { commandElementId = value; }
        }

        public override void LaunchProduct()
        {
            
            const string kind = "WebNotification";
            // The event is posted before the product launches, so listeners see it even if the
            // launch throws.
            NotificationCenter.PostEvent(this, EventKey.RecorderChangeActivityClosed, kind);
            // ClrProvider is a cast with "as", so this throws if the channel is not a
            // WebNotificationAgent.
            ClrProvider.LaunchProduct(this);
        }

        public override void OnClose()
        {
            // Closing asks the agent to show the window for this notification rather than hide it.
            ClrProvider.ShowWindow(this);
        }

        public override void CaptureScreen()
        {
            ClrProvider.CaptureScreen(this);
        }

        protected MainApplication Agent
        {
            get { return MainApplication.Current; }
        }
    }

    /// <summary>
    /// JavaScript container object for connecting to the C# interface.
    /// </summary>
    [JsClass("JsEnvironment")]
    sealed class ScriptEnvironment : Util.MonoMac.WebKit.CNJsEnvironmentBase
    {
        readonly ScriptApplication app;

        #region Connecting to JavaScript

        public ScriptEnvironment(ScriptApplication context)
        {
            // The context must be set at construction, since the script-facing app property
            // returns it unchanged.
            Check.ArgumentNotNull(context, "context");
            app = context;
        }

        /// <summary>
        /// The application object that we hand to JavaScript.
        /// </summary>
        [JsProperty("app")]
        [MonoMac.Foundation.Connect("app")]
        ScriptApplication App
        {
            get { return app; }
        }

        #endregion
    }

    /// <summary>
    /// A CLR object that we hand to JavaScript as a the value of
    /// the "app" property of a JsEnvironment object.
    /// </summary>
    [JsClass("JsApplication")]
    sealed class ScriptApplication : Util.MonoMac.WebKit.CNJsObject
    {
        readonly System.Lazy<JsChatBridge> chat;

        #region Initialiazation

        public ScriptApplication(
            MainApplication context,
            ChatWindowController chatSource
        )
        {
            // The context is checked for null and then not kept; only chatSource is captured.
            Check.ArgumentNotNull(context, "context");

            // The bridge is built on first read of chat, so scripts that never touch chat never
            // create it; chatSource is not checked for null.
            chat = new System.Lazy<JsChatBridge>(() =>
                new JsChatBridge(chatSource)
            );
        }

        #endregion

        [MonoMac.Foundation.Connect("chat")]
        [JsProperty("chat")]
        JsChatBridge Chat
        {
            get { return chat.Value; }
        }
    }
}
