using System;
using System.Collections.Generic;
using MonoMac.AppKit;
using Util;
using Util.IO;
using Util.ResourceManagement;
using TrayAgent;
using TrayAgent.Notifications;

namespace Notifications
{
	/// <summary>
	/// Owns the tray item and its menu (Open, Feedback, Chat, Debug Notifications, Uninstall). Items
	/// added by other parts (the chat window's Chat item) keep their place when the menu is
	/// rebuilt.
	/// </summary>
	public class StatusMenuController
	{
		private readonly NSStatusItem statusItem;
		private readonly NSMenu menu;
		private readonly List<NSMenuItem> addedItems = new List<NSMenuItem>();
		private readonly NotificationActionHandler actionHandler = new NotificationActionHandler();
		private NotifDebugWindowController debugWindowController;

		public StatusMenuController()
		{
			statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(30);
			statusItem.HighlightMode = true;
			menu = new NSMenu();
			statusItem.Menu = menu;
			Refresh();
		}

		/// <summary>
		/// Reads the icons and titles again and rebuilds the menu in the order of MenuTitles.
		/// </summary>
		public void Refresh()
		{
			statusItem.Image = Icons.TrayIcon.AsNSImage();
			statusItem.AlternateImage = Icons.AlternativeTrayIcon.AsNSImage();

			menu.RemoveAllItems();
			menu.AddItem(new NSMenuItem(MenuTitles.Open.AsString(), new EventHandler(OnOpenClicked)));
			menu.AddItem(new NSMenuItem(MenuTitles.Feedback.AsString(), new EventHandler(OnFeedbackClicked)));
			foreach (NSMenuItem item in addedItems)
			{
				menu.AddItem(item);
			}
			menu.AddItem(new NSMenuItem(MenuTitles.DebugNotifications.AsString(),
				new EventHandler(OnDebugNotificationsClicked)));
			menu.AddItem(new NSMenuItem(MenuTitles.Uninstall.AsString(), new EventHandler(OnUninstallClicked)));
		}

		public void AddMenuItem(NSMenuItem item)
		{
			Check.ArgumentNotNull(item, "item");
			addedItems.Add(item);
			Refresh();
		}

		/// <summary>
		/// Called after a web pop-up was dismissed by its page with a message.
		/// </summary>
		public void notificationViewCloseAction(string message)
		{
			Log.Info("Notification view closed: {0}", message);
		}

		private void OnOpenClicked(object sender, EventArgs e)
		{
			RunAction(NotificationAction.StartMainApplication);
		}

		private void OnFeedbackClicked(object sender, EventArgs e)
		{
			RunAction(NotificationAction.Open_SupportWizard);
		}

		private void OnUninstallClicked(object sender, EventArgs e)
		{
			RunAction(NotificationAction.SelectUninstallerPlugin);
		}

		private void OnDebugNotificationsClicked(object sender, EventArgs e)
		{
			try
			{
				if (debugWindowController == null)
				{
					debugWindowController = new NotifDebugWindowController();
				}
				debugWindowController.ShowWindow(statusItem);
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		private void RunAction(NotificationAction action)
		{
			try
			{
				actionHandler.HandleAction(action, string.Empty, string.Empty, null, null, 0);
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}
	}
}
