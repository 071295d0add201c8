/*
 * Handles WebKit frame-load callbacks for a chat window. When a frame finishes loading, it updates
 * the tray menu from the controller's chat state and attaches listeners to the document element:
 * clicks go to the statistics controller, and two events named by pooled strings both go to
 * AppStatistics.MouseMoved. When the window script object is cleared, it publishes the
 * controller's bridge again as "Executer". Both load-failure callbacks share one error logger.
 */
namespace Notifications
{
	using System;
	using MonoMac.WebKit;
	using MonoMac.Foundation;
	using Util;
	using Util.Cyan;
	using Util.MonoMac.WebKit;
	using Util.Statistics;
	using Util.IO;
	using TrayAgent.JsApi;
	
	public sealed class FrameLoadDelegate : CNWebFrameLoadDelegate
	{
		private readonly ChatWindowController r_parent;
		
		public FrameLoadDelegate(ChatWindowController parent)
		{
			Check.ArgumentNotNull(parent, "parent");
			r_parent = parent;
		}
		private void OnMouseMoveChange(DomEvent domEvent)
		{
			AppStatistics.MouseMoved(domEvent);			
		}
		private void OnMouseMoveMake(DomEvent domEvent)
		{
			AppStatistics.MouseMoved(domEvent);		
		}
		private void OnMouseClick(DomEvent domEvent)
		{
			r_parent.App.StatisticsController.OnWebViewClickEvent(domEvent, false, null);
		}
		public override void FinishedLoad(WebView sender, WebFrame forFrame)
		{
			// The tray menu is re-enabled before the null check, so it happens even when no frame
			// is given; a chat disabled meanwhile keeps it hidden.
			r_parent.SetTrayMenuHidden(r_parent.CurrentChatState == ChatState.Disabled);
			if ( forFrame == null)
				return;
			
			DomDocument document = forFrame.DomDocument;
			DomElement element = document.DocumentElement;
			
			// The click listener and the first pooled-name listener use the capture phase (true);
			// the second pooled-name listener uses the bubbling phase (false).
			element.AddEventListener("click", OnMouseClick, true);
			element.AddEventListener(StringPool.ReadPooledString(59531), OnMouseMoveChange, true);
			element.AddEventListener(StringPool.ReadPooledString(59550), OnMouseMoveMake, false);
		}
		public override void ClearedWindowObject(WebView webView, WebScriptObject windowObject, WebFrame forFrame)
		{
			// WebKit clears the window object on each new page load, so the bridge has to be set
			// again under this key every time for page scripts to reach it.
			windowObject.SetValueForKey(r_parent.Bridge, (NSString) "Executer");
		}
		
		public override void FailedLoadWithError(WebView sender, NSError error, WebFrame forFrame)
		{
			LogLoadError(error);
		}
		
		public override void FailedProvisionalLoad(WebView sender, NSError error, WebFrame forFrame)
		{
			LogLoadError(error);
		}

		private void LogLoadError(NSError error)
		{
			Log.Error(String.Format("FailedLoadError: {0}", error));
		}
	}
}
