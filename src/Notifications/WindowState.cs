namespace Notifications
{
	using System;
	using System.Drawing;
	using MonoMac.AppKit;
	using TrayAgent.JsApi;
	using Util;
	using Util.IO;

	/// <summary>
	/// Base of the chat window state machine: each subclass stands for one ChatState and overrides
	/// the events that are valid in it. An event left unoverridden either logs an invalid-state
	/// warning or runs the default transition defined here.
	/// </summary>
	internal abstract class WindowState
	{
		private readonly ChatState r_chatState;									// Chat State
		private readonly ChatWindowController r_StateController;				// State Controller
		
		public string Reason;

		/// <summary>
		/// Initializes a new instance of the <see cref="Notifications.WindowState"/> class.
		/// </summary>
		/// <param name='controller'>
		/// Chat window controller.
		/// </param>
		/// <param name='chatState'>
		/// Chat state.
		/// </param>
		protected WindowState(ChatWindowController controller, ChatState chatState)
		{
			// A null controller throws here, but chatState is a value passed by subclasses and is
			// never checked.
			Check.ArgumentNotNull(controller,"ChatviewController");
			this.r_StateController = controller;
			this.r_chatState = chatState;

		}

		/// <summary>
		/// Static and shared by every state instance, so turning it off silences the placeholder
		/// Info lines in all states at once.
		/// </summary>
		public static bool LogEnabled = true;									// Debug Mode
		/// <summary>
		/// Creates the state.
		/// </summary>
		/// <returns>
		/// The empty (hidden) state.
		/// </returns>
		/// <param name='controller'>
		/// Chat window controller.
		/// </param>
		public static WindowState CreateEmptyState(ChatWindowController controller)
		{
			Check.ArgumentNotNull(controller, "ChatviewController");
			WindowState windowState = new HiddenState(controller);
			windowState.Reason = "New Empty State";
			return windowState;
		}
		/// <summary>
		/// Gets the chat state.
		/// </summary>
		/// <value>
		/// The state of the chat.
		/// </value>
		public ChatState State {
			get { return r_chatState; }
		}
		/// <summary>
		/// Positions the window.
		/// </summary>
		public void PositionWindow()
		{
			// The frame is recomputed on every call because the virtual ComputeFrame lets
			// MinimizedState give a shorter frame. This also picks up any change to the main
			// screen's visible area.
			r_StateController.Window.SetFrame(ComputeFrame(), true);
		}
		#region Event Handling
		/// <summary>
		/// Raises the minimize event.
		/// </summary>
		public virtual void OnMinimize()
		{
			WarnInvalidState();
		}
		/// <summary>
		/// Raises the enable event.
		/// </summary>
		public virtual void OnEnable()
		{
			WarnInvalidState();
		}
		/// <summary>
		/// Raises the disable event.
		/// </summary>
		public virtual void OnDisable()
		{
			if ( LogEnabled == true )
				Log.Info("Placeholder Method to be updated Later.");
			
			// The controller is told about the new state before the window is ordered out.
			// Handlers that read the current state therefore already see Disabled.
			WindowState windowState = new DisabledState(r_StateController);
			r_StateController.OnChatStateChanged(windowState);
			
			// The tray menu is hidden only on disable. DisabledState.OnEnable is the only place
			// shown that turns it back on.
			r_StateController.Window.OrderOut(r_StateController);
			r_StateController.SetTrayMenuHidden(true);
		}
		/// <summary>
		/// Raises the hide event.
		/// </summary>
		public virtual void OnHide()
		{
			if (LogEnabled == true )
				Log.Info("Placeholder Method to be updated Later.");
			
			// OnHide replaces the current state with a fresh HiddenState, whatever state was
			// current before.
			WindowState windowState = new HiddenState(r_StateController);
			windowState.Reason = StringPool.ReadPooledString(58474);
			r_StateController.OnChatStateChanged(windowState);
			
			r_StateController.Window.OrderOut(r_StateController);
		}
		/// <summary>
		/// Raises the show event.
		/// </summary>
		public virtual void OnShow()
		{
			if (LogEnabled == true)
				Log.Info("Placeholder Method to be updated Later.");
			
			// The window is positioned before it is brought forward, so it does not appear first
			// at its old frame. Activating while ignoring other apps lets a background tray agent
			// take focus.
			PositionWindow();
			r_StateController.SharedApplication.ActivateIgnoringOtherApps(true);
			r_StateController.Window.MakeKeyAndOrderFront(r_StateController);
		}
		/// <summary>
		/// Raises the message event.
		/// </summary>
		/// <param name='messageInfo'>
		/// Message info.
		/// </param>
		public virtual void OnMessage(MessageInfo messageInfo)
		{
			if (LogEnabled == true)
				Log.Info("Placeholder Method to be updated Later.");
			
			// The message is queued before the window is shown, so content is already pending when
			// the window appears.
			r_StateController.EnqueueMessage(messageInfo);
			OnShow();
		}
		#endregion
		/// <summary>
		/// Gets the chat window controller.
		/// </summary>
		/// <value>
		/// The chat window controller.
		/// </value>
		protected ChatWindowController Controller 
		{
			get { return r_StateController; }
		}
		/// <summary>
		/// Computes the window frame.
		/// </summary>
		/// <returns>
		/// The frame rectangle to be set.
		/// </returns>
		protected virtual RectangleF ComputeFrame()
		{
			// The window is docked to the right edge of the main screen's visible frame, below the
			// menu bar and above the Dock, and fills its full height. Example: a visible frame of
			// x=0, y=0, w=1440, h=877 with a 320-wide window gives x=1120, y=0, w=320, h=877.
			NSScreen mainScreen = NSScreen.MainScreen;

			float width = r_StateController.Window.Frame.Width;
			float height = mainScreen.VisibleFrame.Height;
	
			float x = mainScreen.VisibleFrame.Right - width;
			float y = mainScreen.VisibleFrame.Y;

			Log.Info(String.Format("MainScreen VisibleFrame: x={0}, y={1}, width={2}, height={3}", mainScreen.VisibleFrame.X, mainScreen.VisibleFrame.Y, mainScreen.VisibleFrame.Width, mainScreen.VisibleFrame.Height));
			Log.Info(String.Format("MainScreen Frame: x={0}, y={1}, width={2}, height={3}", mainScreen.Frame.X, mainScreen.Frame.Y, mainScreen.Frame.Width, mainScreen.Frame.Height));

			RectangleF frameRectangle = new RectangleF(x, y, width, height);
			Log.Info(String.Format("To Be Set Main View Frame: x={0}, y={1}, width={2}, height={3}", frameRectangle.X, frameRectangle.Y, frameRectangle.Width, frameRectangle.Height));

			return frameRectangle;
		}
		/// <summary>
		/// Warns about an invalid state transition.
		/// </summary>
		protected void WarnInvalidState()
		{
			// Logs the current state's ChatState value, not the event that was rejected.
			Log.Warn(String.Format("Invalid chat state '{0}' detected", r_chatState));
		}

		/// <summary>
		/// Start state. Showing or a message always creates a new VisibleState and passes the event
		/// on to it.
		/// </summary>
		public sealed class HiddenState : WindowState
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="Notifications.WindowState.HiddenState"/> class.
			/// </summary>
			/// <param name='controller'>
			/// Chat window controller.
			/// </param>
			public HiddenState(ChatWindowController controller) : base(controller, ChatState.Hidden)
			{
			}
			/// <summary>
			/// Raises the hide event.
			/// </summary>
			public override void OnHide()
			{
				WarnInvalidState();
			}
			/// <summary>
			/// Raises the show event.
			/// </summary>
			public override void OnShow()
			{
				if ( LogEnabled == true )
					Log.Info("Placeholder Method to be updated Later.");
				
				// firstShow is set before the VisibleState is registered and shown, so code that
				// runs during the show sees it already set.
				Controller.firstShow = true;
				WindowState windowState = new VisibleState(Controller);
				Controller.OnChatStateChanged(windowState);
				// The event goes to the new state and not to base.OnShow, so its window
				// positioning uses VisibleState's frame logic.
				windowState.OnShow();
			}
			/// <summary>
			/// Raises the message event.
			/// </summary>
			/// <param name='messageInfo'>
			/// Message info.
			/// </param>
			public override void OnMessage(MessageInfo messageInfo)
			{
				if ( LogEnabled == true )
					Log.Info(StringPool.ReadPooledString(59140));
				
				Controller.firstShow = true;
				WindowState windowState = new VisibleState(Controller);
				Controller.OnChatStateChanged(windowState);
				// VisibleState.OnMessage only calls OnShow. Unlike the base OnMessage, the message
				// is not queued on this path.
				windowState.OnMessage(messageInfo);
			}
		}

		/// <summary>
		/// This state keeps the base OnHide, OnDisable and OnShow. Only a message is handled
		/// differently: it re-shows the window without queuing.
		/// </summary>
		public sealed class VisibleState : WindowState
		{
			public VisibleState(ChatWindowController controller) : base(controller, ChatState.Visible)
			{
			}
			/// <summary>
			/// Raises the message event.
			/// </summary>
			/// <param name='messageInfo'>
			/// Message info.
			/// </param>
			public override void OnMessage(MessageInfo messageInfo)
			{
				if ( LogEnabled == true )
					Log.Info(StringPool.ReadPooledString(59191));
				
				OnShow();
			}
		}

		/// <summary>
		/// A short strip at the top of the screen's visible frame. OnMinimize while minimized
		/// restores the window to VisibleState.
		/// </summary>
		public sealed class MinimizedState : WindowState
		{
			/// <summary> Max. height for the minimized window. </summary>
			private const float INITIAL_WINDOW_HEIGHT = 210f;

			public MinimizedState(ChatWindowController controller) : base(controller, ChatState.Minimized)
			{
			}
			/// <summary>
			/// Raises the minimize event.
			/// </summary>
			public override void OnMinimize()
			{
				if ( LogEnabled == true )
					Log.Info(StringPool.ReadPooledString(59244));
				
				WindowState windowState = new VisibleState(Controller);
				Controller.OnChatStateChanged(windowState);
				// Queued messages are flushed only after the window is visible again.
				windowState.OnShow();
				Controller.FlushMessages();
			}
			/// <summary>
			/// Computes the frame of the minimized window.
			/// </summary>
			protected override RectangleF ComputeFrame()
			{
				RectangleF current = base.ComputeFrame();
				current.Height = INITIAL_WINDOW_HEIGHT;
				// The Y origin is set from the screen's visible frame, whose Bottom is its upper
				// edge in AppKit's upward y. Example: Bottom=877 gives Y=877-210=667, height 210.
				current.Y = NSScreen.MainScreen.VisibleFrame.Bottom - current.Height;
				
				Log.Info(String.Format("Updated initial window frame: {0}, {1}, {2}, {3}", current.X, current.Y, current.Width, current.Height));
				return current;
			}
		}

		/// <summary>
		/// Every event except OnEnable and the base OnMinimize logs a warning here. OnEnable is the
		/// only way out of this state.
		/// </summary>
		public sealed class DisabledState : WindowState
		{
			public DisabledState(ChatWindowController controller) : base(controller, ChatState.Disabled)
			{
			}
			public override void OnHide()
			{
				WarnInvalidState();
			}
			public override void OnDisable()
			{
				WarnInvalidState();
			}
			public override void OnShow()
			{
				WarnInvalidState();
			}
			public override void OnMessage(MessageInfo messageInfo)
			{
				WarnInvalidState();
			}
			/// <summary>
			/// Raises the enable event.
			/// </summary>
			public override void OnEnable()
			{
				if ( LogEnabled == true )
					Log.Info(StringPool.ReadPooledString(59429));
				
				WindowState windowState = new HiddenState(Controller);
				windowState.Reason = StringPool.ReadPooledString(59472);
				Controller.OnChatStateChanged(windowState);
				// This undoes the tray menu hiding done in the base OnDisable.
				Controller.SetTrayMenuHidden(false);
			}
		}
	}
}
