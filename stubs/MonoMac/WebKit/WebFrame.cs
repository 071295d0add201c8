// Stand-in for MonoMac (WebKit): WebFrame, the frame of a web view. LoadRequest fetches a file:, http: or
// https: page off the main thread, then on the main loop parses it (PageParser) into a DomDocument and
// tells the web view's frame load delegate, in WebKit's order: FailedProvisionalLoad when the fetch
// fails; else WillCloseFrame (for the page it replaces), ClearedWindowObject, then FinishedLoad, or
// FailedLoadWithError when the page does not parse. A meta refresh is a client redirect.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MonoMac.Foundation;

namespace MonoMac.WebKit
{
    public class WebFrame : NSObject
    {
        static readonly HttpClient http = new HttpClient();

        readonly WebView webView;
        readonly WebFrameView frameView = new WebFrameView();
        int loadCount;

        internal WebFrame(WebView webView)
        {
            this.webView = webView;
            WindowObject = new WebScriptObject();
        }

        public WebFrameView FrameView { get { return frameView; } }

        public DomDocument DomDocument { get; private set; }

        public WebScriptObject WindowObject { get; private set; }

        /// <summary>The URL of the committed page (null before the first one).</summary>
        public string Url { get; private set; }

        public void LoadRequest(NSUrlRequest request)
        {
            // Only the request's URL is used; its method, headers and body are ignored, so a POST
            // request is fetched as a plain GET.
            string url = request == null || request.Url == null ? "" : request.Url.AbsoluteString;
            Load(url, () => Fetch(url));
        }

        /// <summary>Shows the given markup; baseUrl (may be null) is the page's URL for its links.</summary>
        public void LoadHtmlString(string htmlString, NSUrl baseUrl)
        {
            string html = htmlString ?? "";
            Load(baseUrl == null ? "about:blank" : baseUrl.AbsoluteString, () => Task.FromResult(html));
        }

        void Load(string url, Func<Task<string>> fetch)
        {
            int load = ++loadCount;
            webView.BeginInvokeOnMainThread(() =>
            {
                // A load overtaken by a later one is dropped here without telling the delegate.
                // WebKit instead reports the earlier load to the delegate as failed and cancelled.
                if (load != loadCount)
                    return;
                Task.Run(fetch).ContinueWith(t => webView.BeginInvokeOnMainThread(() =>
                {
                    if (load == loadCount)
                        Complete(url, t, load);
                }));
            });
        }

        /// <summary>
        /// Only about:blank, file:, http: and https: load here. Any other scheme, data: among them,
        /// fails with -1002, though WebKit loads data: URLs.
        /// </summary>
        static async Task<string> Fetch(string url)
        {
            Uri uri;
            if (url == "about:blank")
                return "<html><head></head><body></body></html>";
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                throw new LoadException(-1002, "unsupported URL: \"" + url + "\"");
            if (uri.IsFile)
            {
                if (!File.Exists(uri.LocalPath))
                    throw new LoadException(-1100, "The requested URL was not found on this server: " + uri.LocalPath);
                return File.ReadAllText(uri.LocalPath);
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                throw new LoadException(-1002, "unsupported URL: \"" + url + "\"");
            HttpResponseMessage response;
            try
            {
                response = await http.GetAsync(uri).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw new LoadException(-1004, "Could not connect to the server: " + (ex.InnerException ?? ex).Message);
            }
            using (response)
            {
                // An error status fails the load here. WebKit instead shows the page the server
                // sent and finishes the load as usual.
                if (!response.IsSuccessStatusCode)
                    throw new LoadException(-1011, string.Format("The server answered {0} {1}", (int)response.StatusCode, response.ReasonPhrase));
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        void Complete(string url, Task<string> fetch, int load)
        {
            var handler = webView.FrameLoadDelegate;
            if (fetch.IsFaulted || fetch.IsCanceled)
            {
                var error = ToError(fetch.Exception == null ? null : fetch.Exception.GetBaseException(), url);
                try
                {
                    if (handler != null)
                        handler.FailedProvisionalLoad(webView, error, this);
                }
                finally
                {
                    DomConsole.PageLoaded(webView, url, error);
                }
                return;
            }
            if (DomDocument != null && handler != null)
                handler.WillCloseFrame(webView, this);
            Url = url;
            DomDocument = null;
            WindowObject = new WebScriptObject();
            if (handler != null)
                handler.ClearedWindowObject(webView, WindowObject, this);
            DomDocument document;
            try
            {
                // WebKit reads any HTML leniently. Here, markup that is still not well-formed XML
                // after PageParser's fixes fails the load through FailedLoadWithError.
                document = new DomDocument(PageParser.Parse(fetch.Result), url);
            }
            catch (Exception ex)
            {
                var error = new NSError(new NSString("WebKitErrorDomain"), 102, "The page could not be parsed: " + ex.Message + " (" + url + ")");
                try
                {
                    if (handler != null)
                        handler.FailedLoadWithError(webView, error, this);
                }
                finally
                {
                    DomConsole.PageLoaded(webView, url, error);
                }
                return;
            }
            DomDocument = document;
            try
            {
                if (handler != null)
                    handler.FinishedLoad(webView, this);
            }
            finally
            {
                DomConsole.PageLoaded(webView, url, null);
            }
            ScheduleRefresh(document, load);
        }

        // A <meta http-equiv="refresh" content="N[; url=...]"> is a client redirect: announced to the
        // delegate, then loaded after N seconds unless another load came first.
        void ScheduleRefresh(DomDocument document, int load)
        {
            var meta = document.GetElementsByTagName("meta").OfType<DomElement>()
                .FirstOrDefault(m => string.Equals(m.GetAttribute("http-equiv"), "refresh", StringComparison.OrdinalIgnoreCase));
            if (meta == null)
                return;
            var parts = meta.GetAttribute("content").Split(new[] { ';', ',' }, 2);
            double seconds;
            if (!double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                return;
            string target = parts.Length > 1 ? parts[1].Trim() : "";
            if (target.StartsWith("url", StringComparison.OrdinalIgnoreCase) && target.Substring(3).TrimStart().StartsWith("="))
                target = target.Substring(target.IndexOf('=') + 1).Trim().Trim('\'', '"');
            Uri baseUri, uri;
            if (!Uri.TryCreate(Url, UriKind.Absolute, out baseUri) || !Uri.TryCreate(baseUri, target, out uri))
                return;
            var toUrl = new NSUrl(uri.AbsoluteUri);
            var handler = webView.FrameLoadDelegate;
            if (handler != null)
                handler.WillPerformClientRedirect(webView, toUrl, seconds, new NSDate(DateTime.Now.AddSeconds(seconds)), this);
            NSTimer.CreateScheduledTimer(seconds, () =>
            {
                if (load == loadCount)
                    LoadRequest(new NSUrlRequest(toUrl));
            });
        }

        static NSError ToError(Exception ex, string url)
        {
            var load = ex as LoadException;
            if (load != null)
                return new NSError(new NSString("NSURLErrorDomain"), load.Code, load.Message + " (" + url + ")");
            return new NSError(new NSString("NSURLErrorDomain"), -1, (ex == null ? "The load was cancelled" : ex.Message) + " (" + url + ")");
        }

        sealed class LoadException : Exception
        {
            public LoadException(int code, string message) : base(message)
            {
                Code = code;
            }

            public int Code { get; private set; }
        }
    }
}
