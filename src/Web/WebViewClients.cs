using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Android.Graphics;
using Android.Net.Http;
using Android.OS;
using Android.Webkit;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Turns the web view's callbacks into events. Cache requests queued while a page loads are
	/// handed on with its PageFinished.
	/// </summary>
	public class DelegatingWebViewClient : WebViewClient
	{
		protected ConcurrentBag<BaseCacheRequest> _cacheRequests = new ConcurrentBag<BaseCacheRequest> ();

		public bool HardRefresh { get; set; }
		public bool IsConnected { get; set; } = true;

		public event EventHandler<WebViewPageStartedEventArgs> PageStarted;
		public event EventHandler<WebViewLoadedEventArgs> PageFinished;
		public event EventHandler<WebViewErrorEventArgs> ReceivedError;
		public event EventHandler<WebViewUrlEventArgs> ConnectionNeeded;
		public event EventHandler<WebViewPageSSLErrorEventArgs> PageSSLError;

		public override void OnPageStarted (WebView view, string url, Bitmap favicon)
		{
			PageStarted?.Invoke (this, new WebViewPageStartedEventArgs (view, url));
		}

		public override void OnPageFinished (WebView view, string url)
		{
			var requests = Interlocked.Exchange (ref _cacheRequests, new ConcurrentBag<BaseCacheRequest> ());
			PageFinished?.Invoke (this, new WebViewLoadedEventArgs (view, url, requests));
		}

		public override void OnReceivedError (WebView view, ClientError errorCode, string description, string failingUrl)
		{
			ReceivedError?.Invoke (this, new WebViewErrorEventArgs (view, description, failingUrl));
		}

		public override void OnReceivedSslError (WebView view, SslErrorHandler handler, SslError error)
		{
			handler.Cancel ();
			PageSSLError?.Invoke (this, new WebViewPageSSLErrorEventArgs (view, error));
		}

		protected void OnConnectionNeeded (WebView view, string url)
		{
			new Handler (Looper.MainLooper).Post (() => ConnectionNeeded?.Invoke (this, new WebViewUrlEventArgs (view, url)));
		}
	}

	/// <summary>
	/// With the cache on: while online each GET is queued to refresh its cache entry; while offline
	/// it is answered from the cache, and a page that was never cached gets a blank page and
	/// ConnectionNeeded. Without the cache nothing is intercepted.
	/// </summary>
	public class InterceptingWebClient : DelegatingWebViewClient
	{
		string _pageUrl;

		public InterceptingWebClient (bool isOnline)
		{
			IsConnected = isOnline;
		}

		public override void OnPageStarted (WebView view, string url, Bitmap favicon)
		{
			_pageUrl = url;
			base.OnPageStarted (view, url, favicon);
		}

		public override WebResourceResponse ShouldInterceptRequest (WebView view, string url)
		{
			Uri uri;
			if (!Cache.Instance.Enabled || !Uri.TryCreate (url, UriKind.Absolute, out uri) || !uri.Scheme.StartsWith ("http")) {
				return null;
			}
			if (IsConnected) {
				_cacheRequests.Add (new CacheEntryRequest (uri, HardRefresh) { UserAgent = view.Settings.UserAgentString });
				return null;
			}
			var entry = Cache.Instance.Get (uri);
			if (entry != null) {
				return new WebResourceResponse (entry.ContentType, "UTF-8", new MemoryStream (entry.Body));
			}
			if (url != _pageUrl) {
				return null;
			}
			OnConnectionNeeded (view, url);
			return new WebResourceResponse ("text/html", "UTF-8", new MemoryStream (Encoding.UTF8.GetBytes ("<html><head><title></title></head><body></body></html>")));
		}
	}

	/// <summary>
	/// The footer's client: IsLoaded once the footer page finished without an error. Links tapped
	/// in the footer open in the main view.
	/// </summary>
	public class FooterWebViewClient : WebViewClient
	{
		readonly MainActivity _activity;
		bool _failed;

		public FooterWebViewClient (MainActivity activity)
		{
			_activity = activity;
		}

		public bool IsLoaded { get; set; }
		public bool IsConnected { get; set; }

		public event EventHandler<WebViewLoadedEventArgs> PageFinished;
		public event EventHandler<WebViewErrorEventArgs> ReceivedError;

		public override bool ShouldOverrideUrlLoading (WebView view, string url)
		{
			_activity.LoadUrl (url);
			return true;
		}

		public override void OnPageStarted (WebView view, string url, Bitmap favicon)
		{
			_failed = false;
		}

		public override void OnPageFinished (WebView view, string url)
		{
			if (_failed) {
				return;
			}
			IsLoaded = true;
			PageFinished?.Invoke (this, new WebViewLoadedEventArgs (view, url, null));
		}

		public override void OnReceivedError (WebView view, ClientError errorCode, string description, string failingUrl)
		{
			_failed = true;
			IsLoaded = false;
			ReceivedError?.Invoke (this, new WebViewErrorEventArgs (view, description, failingUrl));
		}
	}

	/// <summary>
	/// The footer web view. It is not shown while taller than Footer_Too_High_DP.
	/// </summary>
	public class FooterView : WebView
	{
		public FooterView (global::Android.Content.Context context, global::Android.Util.IAttributeSet attrs) : base (context, attrs)
		{
		}

		public int Footer_Too_High_DP { get; set; }

		public override global::Android.Views.ViewStates Visibility {
			get { return base.Visibility; }
			set {
				var tooHigh = Height / Context.Resources.DisplayMetrics.Density > Footer_Too_High_DP;
				base.Visibility = value == global::Android.Views.ViewStates.Visible && tooHigh ? global::Android.Views.ViewStates.Gone : value;
			}
		}
	}
}
