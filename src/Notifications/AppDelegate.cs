using System;
using MonoMac.AppKit;
using MonoMac.Foundation;
using Util;
using Util.IO;
using Util.Sound;
using Util.Statistics;

namespace Notifications
{
	/// <summary>
	/// The application delegate, made by the main nib. Once the application has launched it builds
	/// the tray item with its menu and the one chat window controller, and follows the chat-active
	/// state of MainApplication.
	/// </summary>
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		// Called when created from unmanaged code (the main nib)
		public AppDelegate(IntPtr handle) : base(handle)
		{
		}

		public AppDelegate()
		{
		}

		public StatusMenuController systemTray;

		private ChatWindowController chatWindowController;

		private readonly SoundDevice sounds = new SoundDevice();

		public event EventHandler<EventArgs> SignedIn;

		public StatusMenuController StatusItemController {
			get { return systemTray; }
		}

		public StatusMenuController StatusMenu {
			get { return systemTray; }
		}

		public SoundDevice Sounds {
			get { return sounds; }
		}

		/// <summary>
		/// The tray menu is built first, because the chat window controller adds its Chat item to it
		/// while it is made.
		/// </summary>
		public override void FinishedLaunching(NSObject notification)
		{
			systemTray = new StatusMenuController();

			MainApplication app = MainApplication.Current;
			chatWindowController = new ChatWindowController();
			app.ChatActiveChanged += new EventHandler<ChatActiveChangedEventArgs>(OnChatActiveChanged);
		}

		private void OnChatActiveChanged(object sender, ChatActiveChangedEventArgs e)
		{
			if (e.State)
			{
				chatWindowController.ShowWhenReady();
			}
			else
			{
				chatWindowController.HideChat();
			}
		}

		/// <summary>
		/// Drives the chat window as the main product says: show it, hide it, or place it again
		/// once the user has signed in.
		/// </summary>
		public void HandleChatAppCommand(ChatAppCommand_EventArgs args)
		{
			Check.ArgumentNotNull(args, "args");
			Log.Info("Chat app command: {0} {1}", args.Command, args.Argument);
			if (chatWindowController == null)
			{
				Log.Warn("Chat app command before the chat window exists: {0}", args.Command);
				return;
			}
			switch ((args.Command ?? string.Empty).Trim().ToLowerInvariant())
			{
				case "show":
					chatWindowController.ShowChat();
					break;
				case "hide":
					// As the page's close: the window goes, the chat stays enabled (HideChat disables it).
					((IChatBridge)chatWindowController).Close();
					break;
				case "signedin":
					EventArgs.Empty.Raise(this, ref SignedIn);
					break;
				default:
					Log.Warn("Unknown chat app command: {0}", args.Command);
					break;
			}
		}
	}
}
