/*
 * Shows a product notification as a web page inside a WebKit view and turns clicks on page
 * elements into notification commands. BindModel sizes the view and loads the notification's URL.
 * When the frame loads, the load handler attaches click listeners by CSS class, reads browse and
 * change URLs from the markup, sets the window title and only then runs the show callback. Element
 * handlers record a command, a command name and the clicked element's id on the
 * ProductNotification before calling OnShown or OnPrimaryActivated, and one capturing listener on
 * the root element handles every other click. ResetState removes these listeners and clears the
 * per-page tables before the next load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMac.Foundation;
using MonoMac.WebKit;
using Util.Statistics;
using Util;
using Util.Cyan;
using MonoMac.AppKit;
using System.Drawing;
using IO = Util.IO;

namespace Notifications
{
	[Register("WebNotifViewController")]
	sealed class WebNotifViewController:NotificationContentController,IPathRegistry
	{
		readonly WebView webView;
		Notification model;
		/// <summary>
		/// Sum of elements matched by AttachClassListener for the current page, counted once per
		/// binding, so an element bound by two calls counts twice. Zero here together with an empty
		/// changeUrls makes every page click a primary activation.
		/// </summary>
		int attachedListenerCount;
		DomEventListener documentClickListener;
		/// <summary>
		/// Each element listener paired with the node it was added to, since removing it needs
		/// both.
		/// </summary>
		List<System.Tuple<DomEventListener,DomNode>> elementListeners;
		/// <summary>
		/// Used as a set of nodes that carry their own click handler; the root listener ignores
		/// clicks on them so they are not handled twice.
		/// </summary>
		Dictionary<DomNode,bool> trackedNodes;
		/// <summary>
		/// Anchor nodes mapped to the changeUrl value read from their markup; filled per page and
		/// cleared by DetachListeners.
		/// </summary>
		Dictionary<DomNode,string> changeUrls;
		DomDocument document;
		WebFrameLoadHandler frameLoadHandler;
		readonly JsNotificationBridge bridge;
		public readonly NotificationPanelController panelController;

		/// <summary>
		/// Static, so it is shared by every instance; it is set to null at the start of each
		/// BindModel and stays null when the model is not a ProductNotification.
		/// </summary>
		public static string LastUrl;

		static WebViewGetRectangle getRectangleHandler;
		static WebViewGetContextMenuItems getContextMenuItemsHandler;

		/// <summary>
		/// showCallback and panel must not be null. notification is read for WaitBeforeClose before
		/// the body runs, so it has to be non-null as well.
		/// </summary>
		public WebNotifViewController(Notification notification,Action showCallback,NotificationPanelController panel)
			:base("WebNotifView",notification.WaitBeforeClose)
		{
			Check.ArgumentNotNull(showCallback,"showCallback");
			model=notification;
			panelController=Check.ArgumentNotNull(panel,"panel");
			elementListeners=new List<System.Tuple<DomEventListener,DomNode>>();
			trackedNodes=new Dictionary<DomNode,bool>();
			changeUrls=new Dictionary<DomNode,string>();
			bridge=new JsNotificationBridge(this);
			// The page is bound and the panel shown only once its document has loaded.
			frameLoadHandler=new WebFrameLoadHandler(doc=>{ AttachListeners(doc); BindBrowseUrl(doc); BindTitle(); showCallback(); },this);
			// The handlers are kept in static fields, so the delegates stay alive while WebKit holds
			// them.
			if(getRectangleHandler==null)
				getRectangleHandler=GetEmptyRectangle;
			if(getContextMenuItemsHandler==null)
				getContextMenuItemsHandler=GetNoContextMenuItems;
			webView=new WebView();
			webView.UIGetFrame=getRectangleHandler;
			webView.UIGetContextMenuItems=getContextMenuItemsHandler;
			webView.FrameLoadDelegate=frameLoadHandler;
		}

		void OnCheck(object sender,EventArgs e)
		{
			Util.IO.Log.Error("check");
		}

		public new WebNotifView HostView{get{ return(WebNotifView)base.View; }}

		public MainApplication Application{ get{ return MainApplication.Current; } }

		internal Notification Content { get { return model; } }

		public override void ViewDidLoad()
		{
			if(MainApplication.LogLevel>2)
				IO.Log.Info("[WebNotifViewController.ViewDidLoad");
			HostView.AddSubview(webView);
			HostView.AutoresizingMask=(NSViewResizingMask.WidthSizable|NSViewResizingMask.HeightSizable);
			Configure(model);// re-initalize Presenter
			base.ViewDidLoad();
		}

		public override void ResetState()
		{
			base.ResetState();
			// Removes the page's listeners after the base reset; when no document was attached,
			// DetachListeners changes nothing.
			DetachListeners();
		}

		/// <summary>
		/// Prepares and starts one page load: it checks the model type, sizes the host and web
		/// view, unlocks the frame load handler, allows a failure page again, empties the shared
		/// URL cache and requests the product URL. Nothing loads when the model is not a
		/// ProductNotification.
		/// </summary>
		protected override void BindModel(Notification notification)
		{
			if(MainApplication.LogLevel>2)
				IO.Log.Info("[WebNotifViewController.Bind");
			LastUrl=null;
			Check.ArgumentNotNull(notification,"presenter");
			model=notification;
			var productNotification=notification as ProductNotification;
			if(!CheckModel(productNotification))
				return;
			var browseUrl=productNotification.ProductUrl;
			SizeF clientSize=productNotification.WindowSize;
			// A zero height means using the usable height of the first screen; for example, a
			// 320×0 size on a screen whose visible frame is 877 high becomes 320×877, and the
			// width is kept as given.
			if(clientSize.Height==0)
				clientSize.Height=NSScreen.Screens[0].VisibleFrame.Height;
			HostView.Frame=new RectangleF(PointF.Empty,clientSize);
			webView.Frame=HostView.Frame;
			// DetachListeners sets this flag, so each new load clears it before the request
			// starts.
			frameLoadHandler.IsLocked=false;
			failurePageShown=false;
			// The cache is process-wide, so every cached response is dropped, not only this
			// page's, and the page is fetched afresh.
			ClearUrlCache();
			// Scrolling is off when the notification has a secondary entry and on otherwise.
			webView.MainFrame.FrameView.AllowsScrolling=!productNotification.HasSecondaryEntry;
			var url=new NSUrl(browseUrl);
			var request=new NSUrlRequest(url);
			IO.Log.Info($"WebNotif Load Html:{url}");
			LastUrl=browseUrl;
			webView.MainFrame.LoadRequest(request);
		}

		/// <summary>
		/// False only for a ProductNotification without an entry; any other model, including a
		/// non-product one (which also logs an error), keeps the button.
		/// </summary>
		public override bool ShowsCloseButton
		{
			get
			{
				var productNotification=model as ProductNotification;
				if(CheckModel(productNotification) && !productNotification.HasEntry)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Always non-activating; the same entry-less ProductNotification that hides the close
		/// button gets a titled, closable frame instead, whose title BindTitle fills in.
		/// </summary>
		public override NSWindowStyle WindowStyle
		{
			get
			{
				NSWindowStyle style=NSWindowStyle.NonactivatingPanel;
				var productNotification=model as ProductNotification;
				if(CheckModel(productNotification) && !productNotification.HasEntry)
					style|=NSWindowStyle.Titled|NSWindowStyle.Closable;
				return style;
			}
		}

		static void ClearUrlCache()
		{
			NSUrlCache.SharedCache.RemoveAllCachedResponses();
		}

		/// <summary>
		/// Sets the title only for a ProductNotification without an entry and only once the web
		/// view is in a window; a null WindowTitle gives an empty title.
		/// </summary>
		void BindTitle()
		{
			if(MainApplication.LogLevel>2)
				IO.Log.Info("[WebNotifViewController.BindTitle");
			var productNotification=this.model as ProductNotification;
			if(!CheckModel(productNotification))
				return;
			if(productNotification.HasEntry)
				return;
			var window=webView.Window;
			if(window==null)
				return;
			window.Title=productNotification.WindowTitle??"";
		}

		/// <summary>
		/// Takes the mouse event's ToElement as the clicked node; any event that is not a mouse
		/// event gives null.
		/// </summary>
		DomNode GetTargetNode(DomEvent domEvent)
		{
			var me=domEvent as DomMouseEvent;
			if(me!=null)
			{
				return me.ToElement;
			}
			return null;
		}
		/// <summary>
		/// Reads one attribute, whose name comes from the string pool, and returns its value, or
		/// null when the node lacks it.
		/// </summary>
		string GetElementId(DomNode node)
		{
			DomNode idNode=node.Attributes.GetNamedItem(StringPool.ReadPooledString(21527));
			if(idNode==null)
				return null;
			return idNode.NodeValue;
		}
		string GetTargetId(DomEvent domEvent)
		{
			DomNode target=GetTargetNode(domEvent);
			if(target==null)
				return null;
			return GetElementId(target);
		}
		/// <summary>
		/// RunGreen and RunSelected elements also carry a command handler, so one click runs both;
		/// each writes CommandName and CommandElementId, and the values left depend on which runs
		/// last.
		/// </summary>
		void HandleClickEvent(DomEvent domEvent)
		{
			if(MainApplication.LogLevel>2)
				IO.Log.Info("[WebNotifViewController.HandleClockEvent");
			var productNotification=this.model as ProductNotification;
			if(productNotification!=null){ productNotification.CommandElementId=GetTargetId(domEvent); productNotification.CommandName="ClickTab"; }
			OnPrimaryActivated();
		}
		/// <summary>
		/// Stores the action, the name and the clicked element's id on the ProductNotification.
		/// With any other model only an error is logged, but OnShown still runs.
		/// </summary>
		void Execute(DomEvent domEvent,string name,TrayAgent.Notifications.NotificationAction action)
		{
			if(MainApplication.LogLevel>0)
				IO.Log.Info("[WebNotifViewController.Execute]name="+name);
			var productNotification=this.model as ProductNotification;
			if(productNotification!=null){ productNotification.Command=action; productNotification.CommandName=name; productNotification.CommandElementId=GetTargetId(domEvent); }
			else
				IO.Log.Error("presenter为空");
			OnShown();
		}
		/// <summary>
		/// Each handler below only fixes the command name and action passed to Execute; the class
		/// that triggers it is chosen in AttachListeners.
		/// </summary>
		void OnReScanClick(DomEvent domEvent)
		{
			Execute(domEvent,"AcctAutoCleanRegScanBegin",TrayAgent.Notifications.NotificationAction.SelectAutoCleanupPluginAndStartReScan);
		}
		void OnScanClick(DomEvent domEvent)
		{
			Execute(domEvent,"RunGreen",TrayAgent.Notifications.NotificationAction.SelectAutoCleanupPluginAndStartScan);
		}
		void OnBuyNowClick(DomEvent domEvent)
		{
			Execute(domEvent,"RunGreen",TrayAgent.Notifications.NotificationAction.OpenBuyNow);
		}
		void OnCleanClick(DomEvent domEvent)
		{
			Execute(domEvent,"RunSelected",TrayAgent.Notifications.NotificationAction.SelectAutoCleanupPluginAndStartClean);
		}
		void OnBuyNowLinkClick(DomEvent domEvent)
		{
			Execute(domEvent,"RunSelected",TrayAgent.Notifications.NotificationAction.OpenBuyNow);
		}
		void OnBuyNowAvClick(DomEvent domEvent)
		{
			Execute(domEvent,"RemediationsBuyBlockOrBan",TrayAgent.Notifications.NotificationAction.OpenBuyNow_AV);
		}
		void OnBuyNowAtClick(DomEvent domEvent)
		{
			Execute(domEvent,"fixTracksGet30",TrayAgent.Notifications.NotificationAction.OpenBuyNow_AT);
		}
		void OnBuyNowUpsaleAvClick(DomEvent domEvent)
		{
			Execute(domEvent,"RemediationsUpsaleWebShield",TrayAgent.Notifications.NotificationAction.OpenBuyNow_Upsale_AV);
		}
		void OnSupportWizardClick(DomEvent domEvent)
		{
			Execute(domEvent,"askTSHelp",TrayAgent.Notifications.NotificationAction.Open_SupportWizard);
		}
		void OnStartApplicationClick(DomEvent domEvent)
		{
			Execute(domEvent,"coach-open",TrayAgent.Notifications.NotificationAction.StartMainApplication);
		}

		/// <summary>
		/// Called from the frame load handler with the loaded document. It binds per-class
		/// handlers, collects changeUrl anchors and adds one capturing click listener on the root;
		/// the document is kept so DetachListeners can undo all of it.
		/// </summary>
		void AttachListeners(DomDocument doc)
		{
			if(!CheckDocument(doc))
				return;
			document=doc;
			var root=doc.DocumentElement;
			attachedListenerCount+=AttachClassListener("RunGreen",doc,OnBuyNowClick);
			attachedListenerCount+=AttachClassListener(StringPool.ReadPooledString(36356),doc,OnScanClick);
			attachedListenerCount+=AttachClassListener(StringPool.ReadPooledString(36399),doc,OnReScanClick);
			attachedListenerCount+=AttachClassListener(StringPool.ReadPooledString(36446),doc,OnCleanClick);
			attachedListenerCount+=AttachClassListener("RunSelected",doc,OnBuyNowLinkClick);
			attachedListenerCount+=AttachClassListener("RemediationsBuyBlockOrBan",doc,OnBuyNowAvClick);
			attachedListenerCount+=AttachClassListener("fixTracksGet30",doc,OnBuyNowAtClick);
			attachedListenerCount+=AttachClassListener("RemediationsUpsaleWebShield",doc,OnBuyNowUpsaleAvClick);
			attachedListenerCount+=AttachClassListener("askTSHelp",doc,OnSupportWizardClick);
			attachedListenerCount+=AttachClassListener("coach-open",doc,OnStartApplicationClick);
			// RunGreen and RunSelected are bound a second time here, so their elements carry two
			// listeners and are counted twice.
			attachedListenerCount+=AttachClassListener("RunGreen",doc,HandleClickEvent);
			attachedListenerCount+=AttachClassListener("RunSelected",doc,HandleClickEvent);
			foreach(DomNode eventNode in document.GetElementsByTagName("a"))
			{
				const string attributeName="changeUrl";
				var attribute=eventNode.Attributes.GetNamedItem(attributeName);
				if(attribute==null)
					continue;
				string changeUrl=attribute.NodeValue;
				// The attribute is emptied on the element once read, leaving its value only in
				// changeUrls; "#" and blank values get no entry.
				attribute.NodeValue=string.Empty;
				if(!string.IsNullOrWhiteSpace(changeUrl))
				{
					switch(changeUrl)
					{
					default: changeUrls[eventNode]=changeUrl; break;
					case "#": break;
					}
				}
			}
			// Taken once at attach time, not per click: with no bound classes and no changeUrl
			// anchors, for example a plain text page, every click falls through to
			// OnPrimaryActivated.
			bool hasTrackedNodes=changeUrls.Count>0 || attachedListenerCount>0;
			// A click on a changeUrl anchor cancels the default navigation, stores the URL as
			// BrowseUrl and calls OnShown. A click on a node with its own handler is left to that
			// handler. Any other click reports a mouse click.
			documentClickListener=root.AddEventListener("click",(domEvent)=>
				{
					var mouseEvent=domEvent as DomMouseEvent;
					if(mouseEvent!=null)
					{
						var target=mouseEvent.ToElement;
						if(target!=null)
						{
							string changeUrl=null;
							if(changeUrls.TryGetValue(target,out changeUrl))
							{
								if(!string.IsNullOrWhiteSpace(changeUrl))
								{
									if(MainApplication.LogLevel>1)
										IO.Log.Info($"HandleClickChangeUrl target.Id={GetElementId(target)} url={changeUrl}");
									domEvent.PreventDefault();
									var productNotification=this.model as ProductNotification;
									if(productNotification!=null)
									{ productNotification.BrowseUrl=changeUrl; }
									else if(MainApplication.LogLevel>0)
										IO.Log.Info($"HandleClickChangeUrl presenter为空 but Url配置 target.Id={GetElementId(target)} url={changeUrl}");
									OnShown();
									return ;
								}
							}
							// Nodes bound in AttachClassListener handle their own clicks, so the
							// root listener stops here and reports no mouse click for them.
							if(trackedNodes.ContainsKey(target))
								return;
							if(MainApplication.LogLevel>1)
								IO.Log.Info($"HandleClickChangeUrl target.Id={GetElementId(target)}");
						}
					}
					OnMouseClicked();
					if(!hasTrackedNodes)
						OnPrimaryActivated();
				},true);
		}
		/// <summary>
		/// Adds a capturing click handler to every element with the class, records each listener
		/// for removal and marks the node as tracked. It returns the number of matches, for example
		/// 3 for three elements, and 0 when the class is absent or no element has it.
		/// </summary>
		int AttachClassListener(string className,DomDocument doc,Action<DomEvent> handler)
		{
			var nodes=doc.GetElementsByClassName(className);
			if(nodes==null || nodes.Count==0)
			{
				if(MainApplication.LogLevel>3)
					IO.Log.Info($"attachment can not find any element in class['{className}']");
				return 0;
			}
			foreach(DomNode node in nodes)
			{
				if(MainApplication.LogLevel>2)
					IO.Log.Info($"AddEventListener(class='{className}' Listener='{handler}')");
				DomEventListener listener=node.AddEventListener("click",handler,true);
				elementListeners.Add(System.Tuple.Create(listener,node));
				trackedNodes[node]=true;
			}
			return nodes.Count;
		}
		void BindBrowseUrl(DomDocument doc)
		{
			if(!CheckDocument(doc))
				return;
			var productNotification=model as ProductNotification;
			if(!CheckModel(productNotification))
				return;
			DomHtmlElement body=doc.body;
			if(body==null)
			{
				var root=doc.DocumentElement as DomHtmlElement;
				Util.IO.Log.Error("can not find body element.",root==null?string.Empty:root.InnerHTML);
				return;
			}
			var browseUrl=body.GetAttribute("data-browse");
			if(!string.IsNullOrWhiteSpace(browseUrl))
			{
				if(MainApplication.LogLevel>0)
					IO.Log.Info($"检测到webshield.browseUrl={browseUrl}");
				productNotification.BrowseUrl=browseUrl;
			}
		}
		/// <summary>
		/// Removes the root listener and each element listener, clears the tables and the count,
		/// locks the frame load handler and drops the document. With no document attached, it logs
		/// an error and returns without doing any of this, and the lock flag is left as it was.
		/// </summary>
		void DetachListeners()
		{
			if(!CheckDocument(document))
				return;
			if(documentClickListener!=null){ document.DocumentElement.RemoveEventListener("click",documentClickListener,true); documentClickListener=null; }
			foreach(var entry in elementListeners)
			{
				var listener=entry.Item1;
				var node=entry.Item2;
				node.RemoveEventListener("click",listener,true);
			}
			elementListeners.Clear();
			changeUrls.Clear();
			trackedNodes.Clear();
			attachedListenerCount=0;
			frameLoadHandler.IsLocked=true;
			document=null;
		}
		/// <summary>
		/// Needs an attached document. It removes the listener from the element with the given id
		/// and nulls the caller's reference; a null listener or a missing element leaves both
		/// unchanged.
		/// </summary>
		void RemoveListenerById(ref DomEventListener listener,string id)
		{
			if(listener==null)
				return;
			var element=document.GetElementById(id);
			if(!CheckElement(element,id))
				return;
			element.RemoveEventListener("click",listener,true);
			listener=null;
		}
		/// <summary>
		/// Each check helper logs and returns false on null, so callers return early instead of
		/// dereferencing it.
		/// </summary>
		bool CheckDocument(DomDocument doc)
		{
			if(doc==null)
			{
				IO.Log.Error("c29c12a516c94ff58d057e2798eaef2fa");
				return false;
			}
			return true;
		}
		bool CheckElement(DomElement element,string id)
		{
			if(element==null)
			{
				IO.Log.Debug($"[WebNotifViewController]element not found id='{id}'");
				return false;
			}
			return true;
		}
		bool CheckModel(ProductNotification productNotification)
		{
			if(productNotification==null)
			{
				IO.Log.Error("[WebNotifViewController]error presenter type");
				return false;
			}
			return true;
		}

		internal JsNotificationBridge Bridge { get { return bridge; } }

		/// <summary>
		/// Set by ShowFailurePage and cleared in BindModel, so each new load allows one failure
		/// page.
		/// </summary>
		bool failurePageShown;

		/// <summary>
		/// Loads the failure text in place of the page. Returns false when the failure page itself
		/// failed, so the caller does not loop.
		/// </summary>
		internal bool ShowFailurePage(string html)
		{
			if(failurePageShown)
				return false;
			failurePageShown=true;
			webView.MainFrame.LoadHtmlString(html,null);
			return true;
		}

		/// <summary>
		/// Records a statistics event with the notification's name and the URL; ReportClosedByUser
		/// does the same under a different event key.
		/// </summary>
		void IPathRegistry.ReportUrlOpened(string url)
		{
			var name=Content.Name;
			IO.Log.Info("自动关闭 browseUrl="+name+" url="+url);
			Application.StatisticsController.Append(EventKey.dashboard_open_url,name,EventParameter.url_with_encrypt,url);
		}
		void IPathRegistry.ReportClosedByUser(string url)
		{
			var name=Content.Name;
			IO.Log.Error("手动关闭 browseUrl="+name+" url="+url);
			Application.StatisticsController.Append(EventKey.dashboard_close_popups,name,EventParameter.url_with_encrypt,url);
		}
		/// <summary>
		/// A null or empty URL is ignored; otherwise the panel controller dismisses on the main
		/// thread.
		/// </summary>
		void IPathRegistry.Dismiss(string url)
		{
			if(!string.IsNullOrEmpty(url))
			{
				panelController.DismissOnMainThread(url);
			}
		}

		/// <summary>
		/// Given to WebKit through UIGetFrame, it reports an empty frame for any view.
		/// </summary>
		static RectangleF GetEmptyRectangle(WebView view)
		{
			return RectangleF.Empty;
		}

		/// <summary>
		/// Given to WebKit through UIGetContextMenuItems, it supplies null in place of the default
		/// items.
		/// </summary>
		static NSMenuItem[] GetNoContextMenuItems(WebView sender,NSDictionary element,NSMenuItem[] defaultItems)
		{
			return null;
		}
	}
}
