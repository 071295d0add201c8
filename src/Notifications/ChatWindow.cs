/*
 * A Cocoa window for the chat client that can always become key and main window; both construction
 * paths, from a native handle or from a nib coder, run Initialize, so windowState starts at
 * Normal.
 */
using Util.Security;
using Util;
using Util.Cyan;
using Util.Net;
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;
using TrayAgent.JsApi;
using Util.MonoMac.WebKit;

namespace Notifications
{
	// 客户端聊天窗口
	[Register("ChatWindow")]
	public class ChatWindow : NSWindow
	{
		#region Fields

		public MainWindowStates windowState;

		#endregion

		#region Ctor

		public ChatWindow(IntPtr handle): base(handle)
		{
			Initialize();
		}

		[Export ("initWithCoder:")]
		public ChatWindow(NSCoder coder) : base(coder)
		{
			Initialize();
		}
		private void Initialize() {
			windowState = MainWindowStates.Normal;
		}
		#endregion

		#region Properties

		/// <summary>
		/// Hides the base property behind a cast, so reading it throws InvalidCastException when a
		/// controller of another type is attached.
		/// </summary>
		public new ChatWindowController WindowController { get { return (ChatWindowController)base.WindowController; } }

		#endregion

		#region Methods

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}

		public override bool CanBecomeKeyWindow {
			get { return true; }
		}
		public override bool CanBecomeMainWindow {
			get { return true; }
		}

		public void Refresh() {
		}

		#endregion
	}
}
