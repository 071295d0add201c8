/*
 * Shows one Notification in a view loaded from a named nib, fetching the NotificationView's
 * buttons and labels when the view loads. Configure from the base class then calls BindModel,
 * which writes button titles and label text and passes the notification on to the view. Clicks on
 * the primary and close buttons are routed to the base class's OnShown and OnPrimaryActivated
 * handlers.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;
using Util;

namespace Notifications
{
	[Register ("CocoaNotifViewController")]
	internal sealed class PlainContentController : NotificationContentController
	{
		Notification m_Notification;
		NSButton m_PrimaryButton;
		NSButton m_CloseButton;
		NSTextField m_MessageLabel;
		NSTextField m_TitleLabel;

		public PlainContentController(Notification notification)
			: base(StringPool.ReadPooledString(16444), notification.WaitBeforeClose)
		{
			Check.ArgumentNotNull (notification, StringPool.ReadPooledString(6118));
			m_Notification = notification;
		}

		/// <summary>
		/// The cast throws InvalidCastException if the loaded view is not a NotificationView.
		/// </summary>
		public NotificationView TypedView
		{
			get {return (NotificationView)View;}
		}

		public override void ViewDidLoad()
		{
			var view = TypedView;

			m_PrimaryButton = view.PrimaryButton;
			if (m_PrimaryButton != null)
				m_PrimaryButton.Activated += PrimaryButton_Activated;

			m_CloseButton = view.CloseButton;
			if (m_CloseButton != null)
				m_CloseButton.Activated += CloseButton_Activated;

			m_MessageLabel = view.MessageLabel;
			m_TitleLabel = view.TitleLabel;

			// Configure runs before base.ViewDidLoad, which replaces its tracking area and timer;
			// the buttons must be fetched first because ApplyContent reads the primary button's
			// font.
			Configure (m_Notification);
			base.ViewDidLoad();
		}

		protected override void BindModel(Notification notification)
		{
			Check.ArgumentNotNull (notification, StringPool.ReadPooledString(6118));
			// Stored again here so that a later Configure call replaces the notification kept
			// since construction.
			m_Notification = notification;
			ApplyContent (notification);
			ConfigureView (notification);
		}

		void ConfigureView(Notification notification)
		{
			TypedView.Configure (notification);
		}

		void ApplyContent(Notification notification)
		{
			// The bold launch title keeps the primary button's own point size and only changes the
			// weight.
			var boldFont = NSFont.BoldSystemFontOfSize (m_PrimaryButton.Font.PointSize);
			var boldAttributes = new NSStringAttributes { Font = boldFont };
			var launchTitle = new NSAttributedString (notification.LaunchOutText.Value, boldAttributes);

			var grayAttributes = new NSStringAttributes { ForegroundColor = NSColor.Gray };
			var closeTitle = new NSAttributedString (notification.CloseOutText.Value, grayAttributes);

			// When ShowsInPanel is false the primary button is hidden instead of retitled; the
			// close button always gets its title.
			ApplyButtonTitle (m_PrimaryButton, notification.ShowsInPanel, launchTitle, notification.LaunchOverText);
			ApplyButtonTitle (m_CloseButton, true, closeTitle, notification.CloseOverText);

			// The title label receives the title text and the message label the message text.
			SetAttributedText (m_TitleLabel, notification.CreateTitle ());
			SetAttributedText (m_MessageLabel, notification.CreateMessage ());
		}

		static void SetAttributedText(NSTextField field, NSMutableAttributedString text)
		{
			var style = CreateParagraphStyle (text);
			// The style covers the whole text, from 0 to Length, so every line gets the same fixed
			// height.
			text.AddAttribute (NSAttributedString.ParagraphStyleAttributeName, style, new NSRange (0, text.Length));
			field.AttributedStringValue = text;
		}

		/// <summary>
		/// Copies any paragraph style found at index 0, then pins both line height limits to the
		/// text's measured height; a text 17 points tall gets minimum and maximum line heights of
		/// 17.
		/// </summary>
		static NSMutableParagraphStyle CreateParagraphStyle(NSMutableAttributedString text)
		{
			var style = new NSMutableParagraphStyle ();
			NSRange range;
			var existing = text.GetAttribute (NSAttributedString.ParagraphStyleAttributeName, 0, out range) as NSParagraphStyle;
			if (existing != null)
				style.SetParagraphStyle (existing);

			float height = text.Size.Height;
			style.MaximumLineHeight = height;
			style.MinimumLineHeight = height;
			return style;
		}

		void PrimaryButton_Activated(object sender, EventArgs e)
		{
			OnShown ();
		}

		/// <summary>
		/// The close button raises PrimaryActivated, while the primary button raises Shown.
		/// </summary>
		void CloseButton_Activated(object sender, EventArgs e)
		{
			OnPrimaryActivated ();
		}
	}
}
