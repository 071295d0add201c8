/*
 * A debug window controller that reads a notification config file, builds one card view per
 * notification and stacks the cards in a scroll view. AwakeFromNib tries a default file under
 * NotificationFilesPath. WindowDidLoad seeds the text fields and wires them to TxtChangedEvent,
 * which copies parsed values into the shared PanelSpecs. LoadNotificationsSpecsFile clears the
 * scroll view's content, then loads and lays out the cards, passing PanelSpecs to each build. The
 * Load and Reload buttons call it again, and LblPath holds the last loaded path that Reload
 * reuses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Util.Diagnostics;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace Notifications
{
	/// <summary>
	/// The class is exposed to Objective-C under this registered name, which is how the nib refers
	/// to it.
	/// </summary>
	[Register ("DbgNotifs_WindowController")]
	public class NotifDebugWindowController : NSWindowController
	{
		#region Constructors

		// Called when created from unmanaged code
		public NotifDebugWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public NotifDebugWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public NotifDebugWindowController () : base ("DbgNotifsWin")
		{
			Initialize ();
		}
		#endregion

		/// <summary>
		/// These backing fields are hidden from the debugger; the nib connects them through the
		/// [Outlet] properties below.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
		NSTextField lblPath;
		[System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
		NSScrollView mainView;
		[System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
		NSTextField txtAppCount;
		[System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
		NSTextField txtAppName;
		[System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
		NSTextField txtContentUrl;
		[System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
		NSTextField txtIssueCount;
		[System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
		NSTextField txtIssueSize;
		[System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
		NSTextField txtPanelHeight;
		[System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
		NSTextField txtPanelWidth;

        /// <summary>
        /// This one mutable instance is shared. Text edits update it, and every card build reads
        /// it, so edits show up only when the cards are built again.
        /// </summary>
        private readonly IssuesSummaryCondition PanelSpecs = new IssuesSummaryCondition();
        /// <summary>
        /// A single factory serves both the config loader and each BuildNotification call.
        /// </summary>
        private readonly NotificationFactory Factory = new NotificationFactory(MonitorBase.Empty, AppEventReceiver.Instance);
        private readonly string PreferredFileName = AppConfig.ConfigFileName;

        /// <summary>
        /// The trailing slash is optional, because AwakeFromNib trims it before appending the file
        /// name.
        /// </summary>
        [ExternalField("NotificationFilesPath")]
        internal static string NotificationFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "/Talrefen/DevOps/Trayagent/notifs/";

        /// <summary>
        /// When true, AwakeFromNib adds the stress test button, but only after a default directory
        /// was found.
        /// </summary>
        [ExternalField("EnableNotificationsStressTest")]
        private static bool EnableNotificationsStressTest = false;

        /// <summary>
        /// The number of iterations passed to NotificationsStressTest.Run on each click.
        /// </summary>
        [ExternalField("StressTestIterationCount")]
        private static int StressTestIterationCount = 100;

		/// <summary>
		/// The nib sets each of these properties when it connects an outlet, and the rest of the
		/// class reads the controls through them.
		/// </summary>
		[Outlet]
		private NSTextField LblPath 
		{
			get { return this.lblPath; }
			set { this.lblPath = value; }
		}
		
		[Outlet]
		private NSScrollView MainView 
		{
			get { return this.mainView; }
			set { this.mainView = value; }
		}
		
		[Outlet]
		private NSTextField TxtAppCount 
		{
			get { return this.txtAppCount; }
			set { this.txtAppCount = value; }
		}
		
		[Outlet]
		private NSTextField TxtAppName 
		{
			get { return this.txtAppName; }
			set { this.txtAppName = value; }
		}
		
		[Outlet]
		private NSTextField TxtContentUrl 
		{
			get { return this.txtContentUrl; }
			set { this.txtContentUrl = value; }
		}
		
		[Outlet]
		private NSTextField TxtIssueCount 
		{
			get { return this.txtIssueCount; }
			set { this.txtIssueCount = value; }
		}
		
		[Outlet]
		private NSTextField TxtIssueSize 
		{
			get { return this.txtIssueSize; }
			set { this.txtIssueSize = value; }
		}
		
		[Outlet]
		private NSTextField TxtPanelHeight 
		{
			get { return this.txtPanelHeight; }
			set { this.txtPanelHeight = value; }
		}
		
		[Outlet]
		private NSTextField TxtPanelWidth 
		{
			get { return this.txtPanelWidth; }
			set { this.txtPanelWidth = value; }
		}
		
		void ReleaseDesignerOutlets ()
		{
			if (LblPath != null) {
				LblPath.Dispose ();
				LblPath = null;
			}
			
			if (MainView != null) {
				MainView.Dispose ();
				MainView = null;
			}
			
			if (TxtAppCount != null) {
				TxtAppCount.Dispose ();
				TxtAppCount = null;
			}
			
			if (TxtAppName != null) {
				TxtAppName.Dispose ();
				TxtAppName = null;
			}
			
			if (TxtIssueCount != null) {
				TxtIssueCount.Dispose ();
				TxtIssueCount = null;
			}
			
			if (TxtIssueSize != null) {
				TxtIssueSize.Dispose ();
				TxtIssueSize = null;
			}
			
			if (TxtContentUrl != null) {
				TxtContentUrl.Dispose ();
				TxtContentUrl = null;
			}
			
			if (TxtPanelWidth != null) {
				TxtPanelWidth.Dispose ();
				TxtPanelWidth = null;
			}
			
			if (TxtPanelHeight != null) {
				TxtPanelHeight.Dispose ();
				TxtPanelHeight = null;
			}
		}

        static void Initialize ()
        {
        }

		//strongly typed window accessor
		public NotifDebugWindow OwnerWindow{
			get {
				// A direct cast, so it throws if the nib's window is of another class.
				return (NotifDebugWindow) base.Window;
			}
		}
        
        public override void WindowDidLoad ()
        {
            base.WindowDidLoad ();

            // Do Your Own customization here
            // Typically Event Handler goes here

			TxtAppName.Changed += TxtChangedEvent;
            // All seven fields share one handler, so an edit in any field re-reads every field.
            TxtAppCount.Changed += TxtChangedEvent;
            TxtIssueCount.Changed += TxtChangedEvent;
            TxtIssueSize.Changed += TxtChangedEvent;
            TxtContentUrl.Changed += TxtChangedEvent;
            TxtPanelWidth.Changed += TxtChangedEvent;
            TxtPanelHeight.Changed += TxtChangedEvent;

            // The window can be accessed via this.Window
            
            // Fill in the controls with default values
            TxtPanelWidth.StringValue = PanelSpecs.DisplayDuration.ToString();
            // With the line above, the width field shows DisplayDuration and the height field
            // FallbackDuration. TxtChangedEvent writes them back the same way.
            TxtPanelHeight.StringValue = PanelSpecs.FallbackDuration.ToString();
            TxtContentUrl.StringValue = PanelSpecs.Caption;
        }

        public override void AwakeFromNib()
        {
            // These early returns also skip the stress test button, so it appears only when the
            // default directory exists.
            base.AwakeFromNib();

            // Attempt to load any available saved notification images specs
            if (String.IsNullOrWhiteSpace(NotificationFilesPath))
                return;
            if (!Directory.Exists(NotificationFilesPath))
                return;

            // The path is normalized to one slash: "a/notifs/" or "a/notifs" plus name "cfg" both
            // give "a/notifs/cfg".
            var fPath = NotificationFilesPath.TrimEnd('/') + "/" + PreferredFileName;
            if (File.Exists(fPath))
                LoadNotificationsSpecsFile(fPath);

            // For testing to check memory management and refetch, dispose; refetch, dispose ...
            if (EnableNotificationsStressTest)
                AddStressTestButton();
        }

        /// <summary>
        /// Text fields are copied as they are, while numeric fields are copied only when they
        /// parse. For example, "12a" in the app count leaves AppCount at its previous value.
        /// Nothing here rebuilds the cards.
        /// </summary>
        void TxtChangedEvent(object sender, EventArgs e)
        {
            // Update PanelSpecs with latest
            PanelSpecs.AppName = TxtAppName.StringValue;
            int iAppCount;
            if (Int32.TryParse(TxtAppCount.StringValue, out iAppCount))
                PanelSpecs.AppCount = iAppCount;

            long lIssueSize;
            if (Int64.TryParse(TxtIssueSize.StringValue, out lIssueSize))
                PanelSpecs.IssueSize = lIssueSize;

            int iIssueCount;
            if (Int32.TryParse(TxtIssueCount.StringValue, out iIssueCount))
                PanelSpecs.IssueCount = iIssueCount;

            PanelSpecs.Caption = TxtContentUrl.StringValue;

            int iWidth;
            if (Int32.TryParse(TxtPanelWidth.StringValue, out iWidth))
                PanelSpecs.DisplayDuration = iWidth;

            int iHeight;
            if (Int32.TryParse(TxtPanelHeight.StringValue, out iHeight))
                PanelSpecs.FallbackDuration = iHeight;
        }

        /// <summary>
        /// Process the config file and construct the controls.
        /// Each control represents a card in the notif tray.
        /// </summary>
        /// <param name="path"></param>
        void LoadNotificationsSpecsFile (String path)
        {
            // Any failure from this point on goes to the alert. Old cards are removed first, so a
            // failed load leaves the view empty, and LblPath keeps the previous path.
            try
            {
                var contentView = MainView.ContentView;
                // The previous cards are cleared so that a reload replaces them instead of
                // stacking new ones under them.
                if (contentView.Subviews.Length > 0)
                {
                    // Remove the controls
                    contentView.Subviews = new NSView[0];
                }

                // Use the config file to load notifications param and tray image specs
                var loader = new NotificationConfigLoader(Factory, path);

                // Each of these NotificationInfo items represents a worklist notification
                List<ExtraInfo> channels = new List<ExtraInfo>();
                foreach (var notifInfo in loader.NotificationList)
                {
                    // Each notification is built with the current PanelSpecs values, which come
                    // from the text fields or from the defaults if nothing was edited.
                    var channel = Factory.BuildNotification(notifInfo, PanelSpecs);

                    channels.Add(channel);
                }

                // Cards are stacked in a column at x = 0. The 5-point offset is applied once,
                // before the first card. With heights 40 and 60, the frames start at y = 5 and y =
                // 45.
                float x = 0f;
                float y = 5f;//need some separation between each control
                float maxWidth = 0f;
                List<NSView> viewList = new List<NSView>();

                foreach (var channel in channels)
                {
                    // Create content for rendering
                    var card = new NotificationItemViewController(channel);
                    card.LoadView ();//this call forces the view controller to load the view
                    var cardView = card.ItemView;
                    cardView.Frame = new RectangleF (x, y, card.Width, card.Height);
                    viewList.Add(cardView);
                    y = y + card.Height;
                    if (card.Width > maxWidth)
                        maxWidth = card.Width;
                }

                // Views are added only after every card has been built, so an exception during
                // building adds none of them.
                foreach (var v in viewList)
                {
                    contentView.AddSubview(v);
                }

                // This is reached only on success, and it is the path that ActionReload reads
                // back.
                LblPath.StringValue = path;
            }
            catch (Exception ex)
            {
                // notify user
                using (var alert = new NSAlert ())
                {
                    // The exception message and the path are shown so the user can see which file
                    // failed and why.
                    alert.MessageText = "Unable to load notifs configs.\nFile path: " +
                        path + "\nError: " + ex.Message;
                    alert.RunModal ();
                }
                
            }
        }

        #region Event handlers
        
        [Action ("ActionLoad:")]
        private void ActionLoad (NSButton sender)
        {
            // Without a main window to attach the sheet to, the method returns before the button
            // is disabled.
            var parent = NSApplication.SharedApplication.MainWindow;
            if (parent == null)
                return;

            // The button stays disabled while the sheet is open, and every completion path turns
            // it back on.
            sender.Enabled = false;

            // Define new panel
            var panel = new NSOpenPanel
            {
                CanChooseFiles = true,
                CanChooseDirectories = false,
                AllowsMultipleSelection = false
            };

            // Show the panel
            panel.BeginSheet(parent, (result)=>
                {
                    // A result of 0 is the cancel response, so the button is re-enabled and
                    // nothing is loaded.
                    if (result == 0)
                    {
                        sender.Enabled = true;
                        return;
                    }
                    // Multiple selection is off, so only the first path is used.
                    var paths = panel.Urls.Select(u=>u.Path).ToArray();
                    if (paths.Length > 0)
                    {
                        var path = paths[0];
                        LoadNotificationsSpecsFile(path);
                    }

                    sender.Enabled = true;
                });
        }

        [Action ("ActionReload:")]
        private void ActionReload (NSButton sender)
        {
            sender.Enabled = false;

            var path = LblPath.StringValue;
            // The literal "(none)" counts as nothing loaded and returns without an alert. Empty or
            // missing paths fall through to the alert below.
            if (path == "(none)")
            {
                sender.Enabled = true;
                return;                
            }

            if (!String.IsNullOrWhiteSpace(path))
            {
                if (File.Exists(path))
                {
                    LoadNotificationsSpecsFile(path);
                    sender.Enabled = true;
                    return;
                }
            }

            using (var alert = new NSAlert ())
            {
                alert.MessageText = "File does not exist: " + path;
                alert.RunModal ();
            }

            sender.Enabled = true;
        }

        // A simple memory management test
        // Fetch latest notifs sources + reset notifs controls, dispose them then fetch again and reset, and dispose
        // Keep timing of that, also check memory growth externally.
        void AddStressTestButton()
        {
            // The button is built in code rather than in the nib, and it is placed at (5, 0) in
            // the window's content view at its fitting size.
            var stressTestBtn = new NSButton ();
            stressTestBtn.Title = "Stress Test";
            stressTestBtn.BezelStyle = NSBezelStyle.Rounded;
            var sz = stressTestBtn.FittingSize;
            // Convenience for setting up btn frame
            var frame = new RectangleF(5f, 0f, sz.Width, sz.Height);
            stressTestBtn.Frame = frame;
            stressTestBtn.Activated +=((sender, e) =>
            {
                // Each click makes a new policy and runner and starts a thread-pool task. The
                // button is not disabled, so repeated clicks run at the same time.
                var policy = new PopupPolicy ();
                var runner = new NotificationsStressTest (policy);
                Task.Run(()=>
                    {
                        runner.Run (StressTestIterationCount);
                    }); 
            });
            // This goes through OwnerWindow, so it relies on the window being a NotifDebugWindow.
            OwnerWindow.ContentView.AddSubview(stressTestBtn);
        }
        #endregion
    }
}
