/*
 * Tracks per-key counters saved through CyanProductInfo, and shows notification content in a
 * WebKit view. DecayTracker loads a saved use count and timestamp, uses that count to pick
 * CurrentValue from its Values table, and writes both back as the count grows. WebFrameLoadHandler
 * gives each frame's script window the notification data and the JavaScript bridge. It then passes
 * the loaded DOM to a callback, or asks the panel controller for a failure page.
 * JsNotificationBridge forwards calls from page script to an IPathRegistry, and the AppKit window
 * classes are registered so native code or a nib can create them.
 */
using System;
using MonoMac.AppKit;
using MonoMac.CoreAnimation;
using MonoMac.Foundation;
using MonoMac.WebKit;
using Util;
using Util.MonoMac.WebKit;
using Util.Scripting.JavaScript;
using Util.ResourceManagement;
using System.Linq;
using Util.Cyan;
using TrayAgent.Notifications;
using Util.IO;

namespace Notifications
{
	#region public: local client proxies

	/// <summary>
	/// KeySuffix and Values must be set before Load. The registry keys for the count and the
	/// timestamp are pooled prefixes followed by KeySuffix.
	/// </summary>
	public sealed class DecayTracker
	{
		public bool IsEnabled;
		public string KeySuffix;
		public long CurrentValue;
		public long[] Values;
		/// <summary>
		/// ApplyDecay stores this before decaying, so diagnostics show the table as it was before
		/// decay.
		/// </summary>
		private long[] LoadedValues; 
		public int UseCount;
		public DateTime LastSavedUtc;
		/// <summary>
		/// Counts calls to ApplyDecay; only the first call, made while this is still zero, changes
		/// any value.
		/// </summary>
		private int m_DecayCallCount;

		public DecayTracker()
		{
		}

		/// <summary>
		/// Appends the key suffix, and the joined pre-decay snapshot only when Values is non-empty;
		/// the caller's string is replaced through the ref parameter.
		/// </summary>
		public void AppendDiagnostics(ref string builder)
		{
			builder = builder + StringPool.ReadPooledString(20314) + KeySuffix;
			if (Values != null) {
				if (Values.Length > 0) {
					builder = builder + StringPool.ReadPooledString(60095);
					builder = builder + NotificationConfigLoader.JoinValues(LoadedValues);
				}
			}
		}

		public void ApplyDecay(int count)
		{
			if (m_DecayCallCount++ > 0) {
				Log.Info(StringPool.ReadPooledString(19849));
				return;
			}
			// The snapshot is stored even when count is zero.
			LoadedValues = NotificationInfo.Copy_Array(Values);
			if (count == 0) return;
			// Each pass takes the integer square root. With count 2, CurrentValue 256 becomes 16
			// and then 4, and Values [81, 0] becomes [9, 0] and then [3, 0]; zero and negative
			// entries are left unchanged.
			for (int i = 0; i < count; i++) {
				if (CurrentValue > 0) {
					CurrentValue = (long)Math.Sqrt(CurrentValue);
				}
				for (int x = 0; x < Values.Length; x++) {
					if (Values[x] > 0) {
						Values[x] = (long)Math.Sqrt(Values[x]);
					}
				}
			}
		}

		/// <summary>
		/// UseCount grows in memory before the registry write, so it still advances if the write
		/// throws. SaveTimestamp runs after the catch, so it runs in either case.
		/// </summary>
		public void IncrementAndSave()
		{
			UseCount++;
			try {
				var info = CyanProductInfo.Current;
				info.SetRegistryValue(StringPool.ReadPooledString(60118) + KeySuffix, UseCount,
					Microsoft.Win32.RegistryValueKind.DWord, false);
				// Uses the same index rule as Load: with three Values, UseCount 1 selects
				// Values[1] and UseCount 5 is clamped to Values[2].
				if (UseCount > 0) {
					if (UseCount >= Values.Length) {
						CurrentValue = Values.Last();
					} else {
						CurrentValue = Values[UseCount];
					}
				}
			} catch (Exception e) {
				Log.Error(e);
			}
			SaveTimestamp();
		}

		/// <summary>
		/// LastSavedUtc is set before the write, so it holds the new time even when saving throws
		/// and the error is only logged.
		/// </summary>
		public void SaveTimestamp()
		{
			LastSavedUtc = DateTime.UtcNow;
			try {
				CyanProductInfo info = CyanProductInfo.Current;
				info.SaveDateTime(StringPool.ReadPooledString(60177) + KeySuffix,
					LastSavedUtc, false);
			} catch (Exception e) {
				Log.Error(e);
			}
		}

		/// <summary>
		/// Throws before any registry access if KeySuffix is empty or Values is null. A failure
		/// while reading or casting is only logged, and fields assigned before it stay set.
		/// </summary>
		public void Load()
		{
			if (String.IsNullOrEmpty(KeySuffix)) {
				string message = string.Format(StringPool.ReadPooledString(60234));
				throw new Exception(message);
			}
			if (Values == null) {
				string message = string.Format(StringPool.ReadPooledString(60295));
				throw new Exception(message);
			}
			try {
				CyanProductInfo info = CyanProductInfo.Current;

				var lastSaved = info.GetRegistryDateTime(StringPool.ReadPooledString(60177) + KeySuffix);
				if (lastSaved.HasValue == true) {
					LastSavedUtc = lastSaved.Value;
				}

				object value = info.GetRegistryValue(StringPool.ReadPooledString(60118) + KeySuffix);
				if (value != null) {
					UseCount = (int)value;
				}
				// A count of zero leaves CurrentValue unchanged.
				if (UseCount > 0) {
					if (UseCount >= Values.Length) {
						CurrentValue = Values.Last();
					} else {
						CurrentValue = Values[UseCount];
					}
				}
			} catch (Exception e) {
				Log.Error(e);
			}
		}

	}

	#endregion

	#region internal: MonoMac managed UI and events handling

	[Register("NotifPanel")]
	internal sealed class NotificationPanel : NSPanel
	{
		#region inherited (from platform)
		public NotificationPanel(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public NotificationPanel(NSCoder coder) : base(coder)
		{
			Initialize();
		}
		#endregion

		#region local

		/// <summary>
		/// Makes the content view layer-backed and gives it a rounded, colored layer sized to the
		/// view's bounds at the moment of the call.
		/// </summary>
		public void ApplyRoundedLayer()
		{
			var contentView = this.ContentView;
			contentView.WantsLayer = true;
			contentView.Layer = new CALayer {
				Frame = contentView.Bounds,
				CornerRadius = TrayAgent.Floats.CornerRadius.AsFloat(),
				BackgroundColor = TrayAgent.Colors.Background.AsCGColor()
			};
		}

		private void Initialize()
		{
			
		}

		#endregion
	}

	#endregion

	#region private: webkit bridge

	/// <summary>
	/// Handles WebKit frame-load callbacks for one WebNotifViewController. While IsLocked is set,
	/// the DOM callback and failure pages are skipped, but logging still happens.
	/// </summary>
	internal sealed class WebFrameLoadHandler : CNWebFrameLoadDelegate
	{
		#region local

		private readonly WebNotifViewController m_Manager;

		private readonly Action<DomDocument> m_OnLoadDocument;

		private bool m_IsLocked;

		#endregion

		#region inherited

		public WebFrameLoadHandler(Action<DomDocument> onLoadDocument, WebNotifViewController manager)
		{
			m_Manager = manager;
			m_OnLoadDocument = onLoadDocument;
		}

		/// <summary>
		/// WebKit calls this when a frame gets a fresh script window object, before page scripts
		/// run, so the values set here are visible to them.
		/// </summary>
		public override void ClearedWindowObject(WebView webView, WebScriptObject windowObject, WebFrame forFrame)
		{
			ProductNotification productNotification = m_Manager.Content as ProductNotification;
			if (productNotification != null) {
				// JDat is set on the window only when it contains non-whitespace text.
				if (!string.IsNullOrWhiteSpace(productNotification.JDat)) {
					windowObject.SetValueForKey((NSString)productNotification.JDat, (NSString)StringPool.ReadPooledString(60374));
				}
			} else {
				Log.Error(StringPool.ReadPooledString(60399));
			}
			// The bridge is exposed even when the content is not a product notification.
			windowObject.SetValueForKey(m_Manager.Bridge, (NSString)StringPool.ReadPooledString(59565));
		}

		/// <summary>
		/// The base handler runs before the lock check.
		/// </summary>
		public override void FinishedLoad(WebView sender, WebFrame forFrame)
		{
			if (MainApplication.LogLevel > 2) {
				Log.Info(StringPool.ReadPooledString(60522));
			}
			base.FinishedLoad(sender, forFrame);
			if (IsLocked) {
				if (MainApplication.LogLevel > 2) {
					Log.Info(StringPool.ReadPooledString(60579));
				}
				return;
			}
			DomDocument document = forFrame.DomDocument;
			if (m_OnLoadDocument != null) {
				m_OnLoadDocument(document);
			}
		}

		public override void FailedLoadWithError(WebView sender, NSError error, WebFrame forFrame)
		{
			Log.Error(string.Format(StringPool.ReadPooledString(60672), error));
			base.FailedLoadWithError(sender, error, forFrame);
			if (IsLocked) {
				Log.Error(StringPool.ReadPooledString(60753));
				return;
			}
			string dataMessage = string.Format(StringPool.ReadPooledString(60860), error);
			m_Manager.panelController.ShowFailurePage(dataMessage);
		}

		/// <summary>
		/// Unlike FailedLoadWithError, this does not call the base handler, and its failure message
		/// includes the error code and domain.
		/// </summary>
		public override void FailedProvisionalLoad(WebView sender, NSError error, WebFrame forFrame)
		{
			Log.Error(string.Format(StringPool.ReadPooledString(60919), error));
			if (IsLocked) {
				Log.Error(StringPool.ReadPooledString(61004));
				return;
			}
			string dataMessage = string.Format(StringPool.ReadPooledString(61115), error.Code, error.Domain, error);
			m_Manager.panelController.ShowFailurePage(dataMessage);
		}

		/// <summary>
		/// Logs at error level, but only when the log level is above 2.
		/// </summary>
		public override void WillCloseFrame(WebView sender, WebFrame forFrame)
		{
			if (MainApplication.LogLevel > 2) {
				Log.Error(StringPool.ReadPooledString(61190));
			}
		}

		public override void WillPerformClientRedirect(WebView sender, NSUrl toUrl, double secondsDelay, NSDate fireDate, WebFrame forFrame)
		{
			Log.Info(string.Format(StringPool.ReadPooledString(61251), toUrl));
		}

		#endregion

		#region public
		public bool IsLocked {
			get { return m_IsLocked; }
			set { m_IsLocked = value; }
		}
		#endregion
	}

	/// <summary>
	/// Exposed to page script under its JsClass name. Each method takes one NSObject argument and
	/// passes it through Call&lt;string&gt; to the controller.
	/// </summary>
	[JsGeneratorIgnore]
	[JsClass("JsNotification")]
	internal class JsNotificationBridge : CNJsObject
	{
		#region local
		private readonly IPathRegistry m_Controller;
		#endregion
		#region public
		/// <summary>
		/// Keeps the controller after the Check.ArgumentNotNull call, so every forwarded page call
		/// reaches the same object.
		/// </summary>
		public JsNotificationBridge(IPathRegistry controller)
		{
			Check.ArgumentNotNull(controller, StringPool.ReadPooledString(61344));

			//Back references
			m_Controller = controller;
		}

		[JsMethod("info:a1")]
		void Info([JsParameter("message", typeof(string))] NSObject message)
		{
			// Page calls are routed to the controller: info goes to ReportUrlOpened, error to
			// ReportClosedByUser, and validationDidFinish to Dismiss.
			Call<string>(m_Controller.ReportUrlOpened, message);
		}

		[JsMethod("error:a1")]
		void Error([JsParameter("message", typeof(string))] NSObject message)
		{
			Call<string>(m_Controller.ReportClosedByUser, message);
		}

		[JsMethod("validationDidFinish:a1")]
		void FinishV([JsParameter("error", typeof(string))] NSObject error)
		{
			Call<string>(m_Controller.Dismiss, error);
		}
		#endregion
	}

	/// <summary>
	/// Registered as DbgNotifList so native code or a nib can create it. Both constructors run an
	/// empty Initialize.
	/// </summary>
	[Register("DbgNotifList")]
	internal sealed class DebugNotificationListWindow : NSWindow
	{
		#region local
		public DebugNotificationListWindow (IntPtr handle) : base (handle)
		{
			Initialize();
		}
		
		[Export("initWithCoder:")]
		public DebugNotificationListWindow (NSCoder coder) : base (coder)
		{
			Initialize();
		}

		private void Initialize()
		{
		}
		#endregion
	}

	#endregion

}
