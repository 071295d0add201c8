using System;
using MonoMac.Foundation;
using MonoMac.AppKit;
using Util;
using Util.IO;
using Util.ResourceManagement;
using Util.MonoMac.AppKit;

namespace Notifications
{
	/// <summary>
	/// Subclasses expose the panel's buttons, labels and icon through these abstract properties.
	/// </summary>
	internal abstract class NotificationPanelBase : Util.MonoMac.AppKit.CNView
	{
		public abstract NSButton PrimaryButton { get; }

		public abstract NSButton DoNotShowAgainButton { get; }

		public abstract NSButton CloseButton { get; }

		public abstract NSTextField TitleLabel { get; }

		public abstract NSTextField MessageLabel { get; }

		public abstract NSImageView Icon { get; }

		/// <summary>Initializes and returns a newly allocated object.</summary>
		/// <param name="handle">A pointer to the native Cocoa object.</param>
		/// <remarks>This is the designated 'new' constructor.</remarks>
		protected NotificationPanelBase(System.IntPtr handle) : base(handle)
		{
			Log.Trace ("A.CNView.CNView(handle)");
		}

		/// <summary>Initialize a new instance of an object from it's serialized form.</summary>
		/// <param name="coder">The decoder being used.</param>
		[Export ("initWithCoder:")]
		protected NotificationPanelBase(NSCoder coder) : base(coder)
		{
			Log.Trace ("A.CNView.CNView(coder)");
		}

		/// <summary>Get the current instance of this application's delegate.</summary>
		public static AppDelegate App
		{
			get
			{
				// The cast throws if the shared application's delegate is not an AppDelegate.
				return ((AppDelegate)NSApplication.SharedApplication.Delegate);
			}
		}

		bool m_SoundPlayed;

		/// <summary>Event: Called when the view is about to be drawn.</summary>
		public override void ViewWillDraw()
		{
			// The arpeggio plays only on platforms newer than 10.6, on the first draw after the
			// panel is put on screen; later redraws do not replay it.
			if (!m_SoundPlayed && PlatformInfo.Platform > Platform.MacOSX_10_6)
			{
				m_SoundPlayed = true;
				App.Sounds.PlaySound(TrayAgent.Sounds.Arpeggio.AsString());
			}
			base.ViewWillDraw();
		}

		/// <summary>Event: The view was added to or removed from the panel.</summary>
		public override void ViewDidMoveToSuperview()
		{
			base.ViewDidMoveToSuperview();
			m_SoundPlayed = false;
		}
	}
}
