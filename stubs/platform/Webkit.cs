// Stand-in for the Android platform: Android.Webkit. The WebView renders nothing: it fetches pages and drives its clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using AndroidHost;

namespace Android.Webkit
{
	public enum ClientError { HostLookup = -2 }

	public interface IValueCallback : Runtime.IJavaObject { void OnReceiveValue (Java.Lang.Object value); }
	public interface IDownloadListener : Runtime.IJavaObject { void OnDownloadStart (string url, string userAgent, string contentDisposition, string mimetype, long contentLength); }

	public static class GeolocationPermissions
	{
		public interface ICallback : Runtime.IJavaObject { void Invoke (string origin, bool allow, bool retain); }
	}

	public class ConsoleMessage : Java.Lang.Object { }

	public class WebResourceResponse : Java.Lang.Object
	{
		public WebResourceResponse (string mimeType, string encoding, Stream data) { Data = data; }
		public Stream Data { get; }
	}

	public class SslErrorHandler : Java.Lang.Object
	{
		/// <summary>
		/// Cancel does nothing in this stub, unlike Android, where it cancels the load that met the
		/// SSL error.
		/// </summary>
		public void Cancel () { }
	}

	public class WebSettings : Java.Lang.Object
	{
		/// <summary>
		/// Gives one fixed user agent whatever the context, unlike Android, which gives the
		/// device's own WebView user agent.
		/// </summary>
		public static string GetDefaultUserAgent (Context context) => "Mozilla/5.0 (Linux; Android 6.0; Host) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/52.0 Mobile Safari/537.36";
		public bool JavaScriptEnabled { get; set; }
		public bool BuiltInZoomControls { get; set; }
		public bool DisplayZoomControls { get; set; }
		public bool LoadWithOverviewMode { get; set; }
		public bool UseWideViewPort { get; set; }
		public bool DomStorageEnabled { get; set; }
		public bool DatabaseEnabled { get; set; }
		public string UserAgentString { get; set; } = GetDefaultUserAgent (null);
		public string DatabasePath { get; set; }
		public bool SupportMultipleWindows { get; private set; }
		/// <summary>
		/// The zoom, app cache and geolocation setters ignore their arguments in this stub, unlike
		/// Android, which applies them to the view.
		/// </summary>
		public void SetSupportZoom (bool support) { }
		public void SetSupportMultipleWindows (bool support) => SupportMultipleWindows = support;
		public void SetAppCacheEnabled (bool flag) { }
		public void SetAppCachePath (string path) { }
		public void SetGeolocationEnabled (bool flag) { }
		public void SetGeolocationDatabasePath (string path) { }
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual bool ShouldOverrideUrlLoading (WebView view, string url) => false;
		public virtual WebResourceResponse ShouldInterceptRequest (WebView view, string url) => null;
		public virtual void OnPageStarted (WebView view, string url, Bitmap favicon) { }
		public virtual void OnPageFinished (WebView view, string url) { }
		public virtual void OnReceivedError (WebView view, ClientError errorCode, string description, string failingUrl) { }
		public virtual void OnReceivedSslError (WebView view, SslErrorHandler handler, Net.Http.SslError error) => handler.Cancel ();
	}

	public class WebChromeClient : Java.Lang.Object
	{
		public interface ICustomViewCallback : Runtime.IJavaObject { void OnCustomViewHidden (); }

		public abstract class FileChooserParams : Java.Lang.Object
		{
			public abstract string [] GetAcceptTypes ();
			public abstract Intent CreateIntent ();
			/// <summary>
			/// The result code is ignored, so any intent carrying data gives its URI, unlike
			/// Android, which gives null when the picker was cancelled or failed.
			/// </summary>
			public static Net.Uri [] ParseResult (int resultCode, Intent data) => data?.Data == null ? null : new [] { data.Data };
		}

		public virtual void OnCloseWindow (WebView window) { }
		public virtual bool OnCreateWindow (WebView view, bool isDialog, bool isUserGesture, OS.Message resultMsg) => false;
		public virtual void OnGeolocationPermissionsHidePrompt () { }
		public virtual void OnGeolocationPermissionsShowPrompt (string origin, GeolocationPermissions.ICallback callback) { }
		public virtual void OnHideCustomView () { }
		public virtual void OnShowCustomView (View view, ICustomViewCallback callback) { }
		public virtual bool OnShowFileChooser (WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;
		public virtual void OnProgressChanged (WebView view, int newProgress) { }
		public virtual Bitmap DefaultVideoPoster => null;
		public virtual View VideoLoadingProgressView => null;
	}

	/// <summary>
	/// Loads pages without drawing them: asks its client to intercept, else fetches over HTTP (an error when the
	/// network is off), keeps the history and title, and hands the page's location, file, window and video
	/// requests to its chrome client.
	/// </summary>
	public class WebView : ViewGroup
	{
		const string TAG = "WebView", Ssl = "ssl";
		readonly List<string> _history = new List<string> ();
		int _index = -1;
		WebViewClient _client;
		WebChromeClient _chrome;
		IDownloadListener _download;
		bool _online = true;

		public WebView (Context context) : base (context) { }
		public WebView (Context context, IAttributeSet attrs) : base (context) { }

		public WebSettings Settings { get; } = new WebSettings ();
		public string Title { get; private set; }
		public string Url => _index >= 0 ? _history [_index] : null;
		public string OriginalUrl { get; private set; }
		public string Page { get; private set; }

		public void SetWebViewClient (WebViewClient client) => _client = client;
		public void SetWebChromeClient (WebChromeClient client) => _chrome = client;
		public void SetDownloadListener (IDownloadListener listener) => _download = listener;
		public void SetNetworkAvailable (bool networkUp) => _online = networkUp;
		public bool CanGoBack () => _index > 0;
		public void GoBack () { if (CanGoBack ()) Navigate (_history [--_index]); }
		public void Reload () { if (Url != null) Navigate (Url); }
		/// <summary>
		/// The lifecycle calls, the timer pauses and Destroy do nothing here, unlike Android, where
		/// they pause, resume or free the view's rendering and JavaScript.
		/// </summary>
		public void OnResume () { }
		public void OnPause () { }
		public void ResumeTimers () { }
		public void PauseTimers () { }
		public void Destroy () { }

		public void EvaluateJavascript (string script, IValueCallback resultCallback)
		{
			Host.Record (TAG, "script: " + script);
			// The script is only recorded and never run, and the callback always gets the string
			// null, unlike Android, which passes the script's result as JSON.
			resultCallback?.OnReceiveValue (new Java.Lang.String ("null"));
		}

		public void LoadUrl (string url)
		{
			if (url.StartsWith ("javascript:")) { EvaluateJavascript (url.Substring (11), null); return; }
			_history.RemoveRange (_index + 1, _history.Count - _index - 1);
			_history.Add (url);
			_index = _history.Count - 1;
			Navigate (url);
		}

		/// <summary>A link tapped in the page: the client may take it over, else it loads here; with no client it goes to the system.</summary>
		public void ClickLink (string url)
		{
			if (_client == null) Context.StartActivity (new Intent (Intent.ActionView, Net.Uri.Parse (url)));
			else if (!_client.ShouldOverrideUrlLoading (this, url)) LoadUrl (url);
		}

		void Navigate (string url)
		{
			var client = _client;
			Log.Debug (TAG, "load " + url);
			client?.OnPageStarted (this, url, null);
			_chrome?.OnProgressChanged (this, 10);
			Task.Run (() => Fetch (client, url)).ContinueWith (t => MainLooper.Post (() => {
				var (body, error) = t.Result;
				if (error == Ssl) {
					Title = null;
					_client?.OnReceivedSslError (this, new SslErrorHandler (), new Net.Http.SslError (url));
				} else if (error != null) {
					Title = null;
					// Every failure that is not an SSL one is reported as a host lookup error,
					// with the exception message as its description, unlike Android, which picks
					// the error code from the cause.
					_client?.OnReceivedError (this, ClientError.HostLookup, error, url);
				} else {
					Page = body;
					OriginalUrl = OriginalUrl ?? url;
					var m = Regex.Match (body, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
					Title = m.Success ? WebUtility.HtmlDecode (m.Groups [1].Value.Trim ()) : url;
				}
				_chrome?.OnProgressChanged (this, 100);
				_client?.OnPageFinished (this, url);
				if (error == null && Settings.JavaScriptEnabled && body.Contains ("navigator.geolocation")) {
					var origin = new Uri (url).GetLeftPart (UriPartial.Authority) + "/";
					if (GeoCallback.Retained.TryGetValue (origin, out var allow)) new GeoCallback ().Invoke (origin, allow, true);
					else _chrome?.OnGeolocationPermissionsShowPrompt (origin, new GeoCallback ());
				}
			}));
		}

		(string, string) Fetch (WebViewClient client, string url)
		{
			string body = null;
			var intercepted = client?.ShouldInterceptRequest (this, url);
			if (intercepted != null)
				using (var r = new StreamReader (intercepted.Data)) body = r.ReadToEnd ();
			else if (!Host.NetworkAvailable || !_online)
				return (null, "net::ERR_INTERNET_DISCONNECTED");
			else {
				try {
					var req = WebRequest.CreateHttp (url);
					req.UserAgent = Settings.UserAgentString;
					using (var resp = (HttpWebResponse)req.GetResponse ())
					using (var r = new StreamReader (resp.GetResponseStream ())) body = r.ReadToEnd ();
				} catch (WebException e) when (e.Response is HttpWebResponse hr) {
					using (hr)
					using (var r = new StreamReader (hr.GetResponseStream ())) body = r.ReadToEnd ();
				} catch (WebException e) when (e.Status == WebExceptionStatus.SecureChannelFailure || e.Status == WebExceptionStatus.TrustFailure) {
					return (null, Ssl);
				} catch (Exception e) {
					return (null, e.Message);
				}
			}
			foreach (Match m in Regex.Matches (body, "<(?:img|script)[^>]*\\ssrc=\"([^\"]+)\"|<link[^>]*\\shref=\"([^\"]+)\"", RegexOptions.IgnoreCase)) {
				var sub = new Uri (new Uri (url), m.Groups [1].Success ? m.Groups [1].Value : m.Groups [2].Value).ToString ();
				client?.ShouldInterceptRequest (this, sub);
			}
			return (body, null);
		}

		/// <summary>A tap on the page's link or control with this text or href: a download, a file field, a new window, a video, or a plain link.</summary>
		public bool Tap (string what)
		{
			var m = Regex.Match (Page ?? "", "<(a|input|video)([^>]*)>([^<]*)", RegexOptions.IgnoreCase);
			for (; m.Success; m = m.NextMatch ()) {
				var attrs = m.Groups [2].Value;
				string Attr (string n) { var a = Regex.Match (attrs, n + "=\"([^\"]*)\""); return a.Success ? a.Groups [1].Value : null; }
				if (m.Groups [3].Value.Trim () != what && Attr ("href") != what && Attr ("id") != what) continue;
				var href = Attr ("href") ?? Attr ("src");
				var abs = href == null ? null : new Uri (new Uri (Url), href).ToString ();
				if (m.Groups [1].Value == "input")
					_chrome?.OnShowFileChooser (this, new FileCallback (), new ChooserParams (Attr ("accept")));
				else if (m.Groups [1].Value == "video")
					_chrome?.OnShowCustomView (new View (Context), new VideoCallback ());
				else if (attrs.Contains ("download"))
					_download?.OnDownloadStart (abs, null, null, Attr ("type"), 0);
				else if (Attr ("target") == "_blank") {
					var msg = new OS.Message (x => ((WebViewTransport)x.Obj).WebView?.ClickLink (abs)) { Obj = new WebViewTransport () };
					if (_chrome == null || !Settings.SupportMultipleWindows || !_chrome.OnCreateWindow (this, false, true, msg)) LoadUrl (abs);
				} else
					ClickLink (abs);
				return true;
			}
			return false;
		}

		public override string Describe () => Title == null ? null : "page \"" + Title + "\" " + Url;

		public class WebViewTransport : Java.Lang.Object { public WebView WebView { get; set; } }

		/// <summary>A retained answer is kept for its origin for the rest of the process, and given again without a prompt.</summary>
		class GeoCallback : Java.Lang.Object, GeolocationPermissions.ICallback
		{
			internal static readonly Dictionary<string, bool> Retained = new Dictionary<string, bool> ();

			public void Invoke (string origin, bool allow, bool retain)
			{
				if (retain) Retained [origin] = allow;
				Host.Record (TAG, string.Format ("geolocation {0} allow={1} retain={2}", origin, allow, retain));
			}
		}

		class FileCallback : Java.Lang.Object, IValueCallback
		{
			public void OnReceiveValue (Java.Lang.Object value) =>
				Host.Record (TAG, "file chooser result: " + (value is Java.Lang.Array a ? string.Join (",", (object [])a.Items) : value?.ToString () ?? "none"));
		}

		class VideoCallback : Java.Lang.Object, WebChromeClient.ICustomViewCallback
		{
			public void OnCustomViewHidden () => Host.Record (TAG, "video view closed");
		}

		class ChooserParams : WebChromeClient.FileChooserParams
		{
			readonly string _accept;
			public ChooserParams (string accept) { _accept = accept; }
			public override string [] GetAcceptTypes () => new [] { _accept ?? "" };
			public override Intent CreateIntent () => new Intent (Intent.ActionGetContent).AddCategory (Intent.CategoryOpenable).SetType (string.IsNullOrEmpty (_accept) ? "*/*" : _accept);
		}
	}
}
