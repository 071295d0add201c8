using System;
using MonoMac.Foundation;
using MonoMac.AppKit;
using Util;
using Util.IO;
using Util.MonoMac.AppKit;

namespace Notifications
{
	internal abstract class NotificationContentController : Util.MonoMac.AppKit.CNViewController
	{
		float m_RefreshInterval;
		NSTimer _refreshTimer;
		NSTrackingArea m_TrackingArea;

		/// <summary>Event: The timer has fired.</summary>
		public EventHandler<EventArgs> TimerFired;

		/// <summary>Event: The primary action was activated.</summary>
		public EventHandler<EventArgs> PrimaryActivated;

		/// <summary>Event: The show action was activated.</summary>
		public EventHandler<EventArgs> Shown;

		/// <summary>Event: The notification was dismissed.</summary>
		public EventHandler<EventArgs> Dismissed;

		/// <summary>Event: The view was clicked.</summary>
		public EventHandler<EventArgs> MouseClicked;

		/// <summary>Applies the notification to the controls of this interface.</summary>
		protected abstract void BindModel(Notification notification);

		/// <summary>Initializes and returns a newly allocated object.</summary>
		/// <param name="nibName">The name of the interface to load.</param>
		/// <param name="refreshInterval">The interval of the timer.  This value MUST be greater than 0f.</param>
		protected NotificationContentController(string nibName, float refreshInterval): base(nibName)
		{
			SetRefreshInterval(refreshInterval);
		}

		protected NotificationContentController(float refreshInterval)
		{
			SetRefreshInterval(refreshInterval);
		}

		public void Configure(Notification notification)
		{
			Check.ArgumentNotNull(notification, StringPool.ReadPooledString(6118));

			BindModel(notification);
			// A cached controller shows notifications with other display timeouts than the first.
			SetRefreshInterval(notification.WaitBeforeClose);
			// Configure and ViewDidLoad both add an area and a timer; each replaces the one before.
			AddTrackingArea();
			AddRefreshLoop();
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			AddTrackingArea();
			AddRefreshLoop();
		}

		public override void MouseEntered(NSEvent theEvent)
		{
			base.MouseEntered(theEvent);

			// Hovering pauses the countdown; leaving starts a fresh timer with the full interval
			// rather than resuming.
			StopRefreshLoop();
		}

		public override void MouseExited(NSEvent theEvent)
		{
			base.MouseExited(theEvent);

			AddRefreshLoop();
		}

		public override void MouseDown(NSEvent theEvent)
		{
			base.MouseDown(theEvent);
			OnMouseClicked();
		}

		/// <summary>Gets the style for window presenting this view.</summary>
		public virtual NSWindowStyle WindowStyle
		{
			get {return NSWindowStyle.NonactivatingPanel;}
		}

		/// <summary>Gets whether this interface shows a close button.</summary>
		public virtual bool ShowsCloseButton
		{
			get {return true;}
		}

		public virtual void ResetState()
		{
			// Stops the timer first, then removes the tracking area so no enter or exit event can
			// restart it.
			StopRefreshLoop();
			RemoveTrackingArea();
		}

		/// <summary>Add an NSTimer to this screen.</summary>
		void AddRefreshLoop()
		{
			var target = new NSAction(OnTimerFired);

			// An earlier timer is stopped first, so only one countdown runs at a time.
			StopRefreshLoop();
			_refreshTimer = NSTimer.CreateScheduledTimer (m_RefreshInterval, target);
		}

		/// <summary>Stop the timer.</summary>
		void StopRefreshLoop()
		{
			if (_refreshTimer != null)
			{
				_refreshTimer.Invalidate ();
				_refreshTimer = null;
			}
		}
			
		/// <summary>Add a tracking rectangle to this screen.</summary>
		void AddTrackingArea()
		{
			// An earlier area is removed first, so only one sends enter and exit events.
			RemoveTrackingArea();
			var view = this.View;
			// The area uses the frame at the time of the call; ActiveAlways lets enter and exit
			// events arrive even when the app is not active, which a non-activating panel needs.
			m_TrackingArea = new NSTrackingArea (view.Frame,NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways, this, null);
			view.AddTrackingArea (m_TrackingArea);
		}

		/// <summary>Remove the tracking rectangle.</summary>
		void RemoveTrackingArea()
		{
			var view = this.View;
			if (m_TrackingArea != null)
			{
				view.RemoveTrackingArea (m_TrackingArea);
				m_TrackingArea = null;
			}
		}

		/// <summary>Sets a button title (attributed string) and visibility.</summary>
		protected static void ApplyButtonTitle(NSButton button, bool visible, NSAttributedString title, NSAttributedString alternateTitle)
		{
			Check.ArgumentNotNull (button, StringPool.ReadPooledString(16589));

			// Hidden buttons keep their previous titles; a visible button is not unhidden here.
			if (visible)
			{
				button.AttributedTitle = title;
				button.AttributedAlternateTitle = alternateTitle;
			}
			else
				button.Hidden = true;
		}

		/// <summary>Sets the text and color of a label after a not-null assertion.</summary>
		protected static void SetLabelText(NSTextField field, string name, string value, NSColor textColor)
		{
			Check.ArgumentNotNull (field, name);
			field.StringValue = value;
			field.TextColor = textColor;
		}

		protected virtual void OnPrimaryActivated()
		{
			if (MainApplication.LogLevel > 0)
				Log.Info ("CloseButton Activated");

			if (PrimaryActivated == null)
				Log.Error ("No subscribers for the close event!");

			// Every action handler resets state before raising its event so no timer tick can fire
			// after the listener reacts.
			ResetState ();
			EventArgs.Empty.Raise (this, ref PrimaryActivated);
		}

		protected virtual void OnShown()
		{
			if (MainApplication.LogLevel > 0)
				Log.Info("ShowButton Activated");

			if (Shown == null)
				Log.Error("No subscribers for the close event!");

			ResetState ();
			Log.Debug ("Refreshing!");
			EventArgs.Empty.Raise (this, ref Shown);
		}

		protected virtual void OnDismissed()
		{
			if (MainApplication.LogLevel > 0)
				Log.Info("OnMoved");

			if (Dismissed == null)
				Log.Error("No subscribers for the close event!");

			ResetState ();
			EventArgs.Empty.Raise (this, ref Dismissed);
		}

		protected virtual void OnTimerFired()
		{
			if (MainApplication.LogLevel > 0)
				Log.Info("OnOnRefreshLoop");

			if (TimerFired == null)
				Log.Error(StringPool.ReadPooledString(16996));

			// The timer is stopped before TimerFired is raised, so each tick is delivered once and
			// the loop only restarts on the next mouse exit.
			ResetState ();
			EventArgs.Empty.Raise (this, ref TimerFired);
		}

		protected virtual void OnMouseClicked()
		{
			if (MainApplication.LogLevel > 0)
				Log.Info ("OnMouseWasClicked");

			// A click only stops the timer and keeps the tracking area, so moving out again
			// restarts it.
			StopRefreshLoop();
			Log.Debug ("No longer refreshing!");
			EventArgs.Empty.Raise (this, ref MouseClicked);
		}

		void SetRefreshInterval(float value)
		{
			// Zero or negative intervals are rejected here, before any timer can be created with
			// them.
			Check.Argument (value, "value must be > 0f", v => v > 0f);
			Log.Trace (StringPool.ReadPooledString(17152));
			m_RefreshInterval = value;
		}
	}
}
