/*
 * Event argument types raised by the web view clients: a base that holds the WebView, subclasses
 * that add the URL, the gathered cache requests, a load error or an SSL error, and two small
 * holders for a view and a JavaScript result.
 */
using System;
using System.Collections.Concurrent;
using Android.Net.Http;
using Android.Views;
using Android.Webkit;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class WebViewEventArgs : EventArgs
	{
		public WebViewEventArgs ()
		{
		}

		public WebViewEventArgs (WebView view)
		{
			WebView = view;
		}

		public WebView WebView { get; set; }
	}

	public class WebViewUrlEventArgs : WebViewEventArgs
	{
		public WebViewUrlEventArgs (WebView view, string url) : base (view)
		{
			Url = url;
		}

		public string Url { get; set; }
	}

	public class WebViewPageStartedEventArgs : WebViewUrlEventArgs
	{
		public WebViewPageStartedEventArgs (WebView view, string url) : base (view, url)
		{
		}
	}

	public class WebViewLoadedEventArgs : WebViewUrlEventArgs
	{
		/// <summary>
		/// The footer client passes null here, so handlers must check CacheRequest before using it.
		/// </summary>
		public WebViewLoadedEventArgs (WebView view, string url, ConcurrentBag<BaseCacheRequest> cacheRequest) : base (view, url)
		{
			CacheRequest = cacheRequest;
		}

		/// <summary>
		/// The cache updates gathered while the page loaded.
		/// </summary>
		public ConcurrentBag<BaseCacheRequest> CacheRequest { get; }
	}

	public class WebViewErrorEventArgs : WebViewEventArgs
	{
		public WebViewErrorEventArgs (WebView view, string description, string failingUrl) : base (view)
		{
			// Both strings come as the web view reported them to OnReceivedError.
			Description = description;
			FailingUrl = failingUrl;
		}

		public string Description { get; }
		public string FailingUrl { get; }
	}

	public class WebViewPageSSLErrorEventArgs : WebViewEventArgs
	{
		public WebViewPageSSLErrorEventArgs (WebView view, SslError sslError) : base (view)
		{
			SslError = sslError;
		}

		public SslError SslError { get; }
	}

	public class ViewEventArgs : EventArgs
	{
		public View View { get; set; }
	}

	public class JSEventArgs : EventArgs
	{
		public string Result { get; set; }
	}
}
