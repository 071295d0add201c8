/*
 * Queues web notifications for display. Each WebNotification event from the application becomes a
 * ProductNotification, which is configured from the query string of its URL and appended to a
 * list. PeekItem exposes the head of that list, CanProcess reports false while the list is empty,
 * and DequeueItem removes the head. The constructor subscribes to the application event and Detach
 * unsubscribes, so an instance stays referenced by the application until Detach is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web;
using TrayAgent;

namespace Notifications
{
	/// <summary>
	/// 窗口控制器管理器
	/// </summary>
	internal sealed class WebNotificationQueue : WebNotificationAgent
	{
		#region

		/// <summary>
		/// Pending notifications are kept first in, first out: new items are appended and removal
		/// happens only at index 0.
		/// </summary>
		List<ProductNotification> pendingNotifications = new List<ProductNotification>();

		/// <summary>
		/// 初始化实例
		/// </summary>
		public WebNotificationQueue(
			NotificationActionHandler handler,
			NotificationPolicy policy,
			TrayAgent.Notifications.NotificationInfo notificationInfo,
			IdleCondition provokingTrigger) :
			base(handler, policy, notificationInfo, provokingTrigger)
		{
			Util.IO.Log.Info(StringPool.ReadPooledString(45080));
			
			// The handler subscribes once per instance and is removed by Detach.
			MainApplication.Current.WebNotification += OnWebNotification;
		}

		internal override void Detach()
		{
			MainApplication.Current.WebNotification -= OnWebNotification;
		}

		/// <summary>
		/// 响应Ac消息
		/// </summary>	
		void OnWebNotification(object sender, Util.Statistics.Remote_WebNotif_EventArgs e)
		{
			try
			{
				string url = e.ContentUrl;
				// A null or blank URL is ignored and nothing is queued.
				if (string.IsNullOrWhiteSpace(url))
					return;

				ProductNotification notification = new ProductNotification(this, url, url, e.Id, null);
				// Only the text after the first '?' is parsed. For example,
				// 'page?width=300&height=200' yields width=300 and height=200. The query-driven
				// block below runs only when QueryValues is non-null.
				var questionIndex = url.IndexOf('?');
				if (questionIndex != -1)
				{
					notification.QueryValues = HttpUtility.ParseQueryString(url.Substring(questionIndex + 1));
				}
				long notifDisplayTimeoutSeconds = NotificationOptions.DisplayTimeoutSeconds;
				// Zero or negative leaves the notification's own close delay in place.
				if (notifDisplayTimeoutSeconds > 0)
				{
					notification.WaitBeforeClose = notifDisplayTimeoutSeconds;
				}
				// The position from the options is the default, and a valid rotatetoscreen value
				// overrides it below.
				notification.DisplayPosition = NotificationOptions.DisplayPosition;
				if (notification.QueryValues != null)
				{
					var param = notification.QueryValues;
					// The mere presence of urlbase64, whatever its value, asks the policy to
					// schedule a display with a null argument. The notification is still
					// configured and queued afterwards.
					if (param["urlbase64"] != null)
					{
						Policy.ScheduleDisplay(null);
					}

					#region test
					string positionText = param.Get("rotatetoscreen");
					if (!string.IsNullOrEmpty(positionText))
					{
						DisplayPosition position;
						// Enum.TryParse accepts member names or numeric text. When the text does
						// not parse, it is logged and the default position is kept.
						if (Enum.TryParse(positionText, out position))
						{
							notification.DisplayPosition = position;
						}
						else
						{
							Util.IO.Log.Info("无法解析窗口位置:",positionText);
						}
					}

					string json = param.Get("commpayload");
					if (!string.IsNullOrEmpty(json))
					{
						notification.JDat = json;
					}
					string title = param.Get("windowtitle");
					if (!string.IsNullOrEmpty(title))
					{
						notification.WindowTitle = title;
					}
					// Set window size
					int width, height;
					// Both values must parse and be positive, otherwise the size stays unchanged.
					// For example, width=300&height=0 is ignored.
					if (int.TryParse(param.Get("width"), out width) && int.TryParse(param.Get("height"), out height))
					{
						if (width > 0 && height > 0)
						{
							notification.WindowSize = new SizeF(width, height);
						}
					}

					#endregion
				}
				// Appending at the end means notifications are peeked in the order they arrived.
				pendingNotifications.Add(notification);
			}
			catch
			{
				// Any exception raised while building the notification is caught and logged at
				// debug level, and nothing is queued for that event.
				Util.IO.Log.Debug("非有效的弹出信息：{0}", e.ContentUrl);
			}
		}

		/// <summary>
		/// 弹出当前控制器，用作响应视图关闭后的事件
		/// </summary>
		protected override void DequeueItem(Notification current)
		{
			// The name is used only for logging and stays empty when current is not a
			// ProductNotification.
			string name = string.Empty;
			var webNotification = current as ProductNotification;
			if (webNotification != null)
				name = webNotification.ProductUrl;

			// When the list is empty nothing is removed, and the message is logged only if
			// LogLevel is above zero.
			if (pendingNotifications.Count == 0)
			{
                if (MainApplication.LogLevel > 0)
                {
				    Util.IO.Log.Info(StringPool.ReadPooledString(44968) + name);
                }
				return;
			}

			Util.IO.Log.Info(StringPool.ReadPooledString(45027) + name);

			// The head is removed without checking that it is current, so this relies on current
			// being the item PeekItem last returned.
			pendingNotifications.RemoveAt(0);
		}

		/// <summary>
		/// 获取控制器
		/// </summary>
		protected override Notification PeekItem()
		{
			if (pendingNotifications.Count == 0)
				return null;

			return pendingNotifications[0];
		}

		/// <summary>
		/// 是否可以处理
		/// </summary>
		public override bool CanProcess()
		{
			// An empty list stops processing before the base class checks are consulted.
			if (pendingNotifications.Count == 0)
				return false;

			return base.CanProcess();
		}
		#endregion
	}
}
