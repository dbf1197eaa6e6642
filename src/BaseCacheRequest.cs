/*
 * Base for HTTP GET requests that go through the .NET request cache and hand the outcome to a
 * subclass. MakeRequest builds each request with user agent, cache policy and decompression. It is
 * sent once synchronously or with retries asynchronously, and the answer is wrapped in a
 * CacheResponse. A 304 or any 4xx status is wrapped as well, while other failures produce null.
 * Subclasses implement HandleResponseSync, which must accept a null response; HandleResponseAsync
 * runs it on the thread pool.
 */
using System;
using System.Net;
using System.Net.Cache;
using System.Threading;
using System.Threading.Tasks;
using GaldaLin.TouchApp.Viewer;
using GaldaLin.TouchApp.Utils;

namespace GaldaLin.TouchApp.Viewer
{
	public abstract class BaseCacheRequest
	{
		const string TAG = "BaseCacheRequest";
		const int MAX_RETRIES = 3;
		Uri _requestUri;
		static BaseCacheRequest ()
		{
			// Revalidate compares a cached copy with the server before using it.
			DefaultCachePolicy = new HttpRequestCachePolicy (HttpRequestCacheLevel.Revalidate);
		}

		protected BaseCacheRequest (Uri requestUri)
		{
			RequestUri = requestUri;
		}

		/// <summary>
		/// Parsing throws UriFormatException for a relative or malformed string.
		/// </summary>
		protected BaseCacheRequest (string requestUriString) : this (new Uri (requestUriString, UriKind.Absolute))
		{

		}

		public virtual string UserAgent { get; set; }
		public static HttpRequestCachePolicy DefaultCachePolicy { get; set; }
		public virtual HttpRequestCachePolicy CachePolicy { get; set; }
		public virtual Uri RequestUri {
			get {
				return _requestUri;
			}
			protected set {
				// The URI must be non-null and absolute; both constructors go through this setter.
				if (value == null) {
					throw new ArgumentNullException ("RequestUri");
				}
				if (!value.IsAbsoluteUri) {
					throw new ArgumentOutOfRangeException ("RequestUri", value, "Request Uri must be an absolute Uri");
				}
				_requestUri = value;
			}
		}

		public virtual void DoRequestSync ()
		{
			HandleResponseSync (GetResponseSync ());
		}

		public virtual Task DoRequestAsync ()
		{
			return DoRequestAsync (CancellationToken.None);
		}

		public virtual async Task DoRequestAsync (CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested ();
			var response = await GetResponseAsync (cancellationToken).ConfigureAwait (false);
			await HandleResponseAsync (response, cancellationToken).ConfigureAwait (false);
		}

		protected virtual CacheResponse GetResponseSync ()
		{
			HttpWebRequest request = MakeRequest ();
			try {
				// No retries on this path; a failure goes to the catch below.
				var resp = request.GetResponse () as HttpWebResponse;
				return new CacheResponse (request.RequestUri, resp);
			} catch (WebException we) { 
				HttpWebResponse resp = we.Response as HttpWebResponse;
				if (resp != null) {
					int statusCode = (int)resp.StatusCode;
					// Example: status 304 or 404 is wrapped and returned; a 500 or an error with
					// no response closes whatever came back and returns null.
					if (resp.StatusCode == HttpStatusCode.NotModified || (statusCode > 399 && statusCode < 500)) {
						return new CacheResponse (request.RequestUri, resp);
					}
				}
				resp?.Close ();
				return null;
			} catch {
				// Exceptions other than WebException reach the caller unchanged.
				throw;
			} 
		}

		protected virtual async Task<CacheResponse> GetResponseAsync (CancellationToken cancellationToken)
		{

			CacheResponse result;
			try {
				cancellationToken.ThrowIfCancellationRequested ();
				// shouldRetry decides per failure: exceptions other than WebException and web
				// errors without a response are retried, 304 and 4xx are not.
				var webResp = await TaskUtil.RetryOnFault<WebResponse> (() => {

					cancellationToken.ThrowIfCancellationRequested ();
					var request = MakeRequest ();
					return request.GetResponseAsync ();
				}, maxAttempts: MAX_RETRIES, shouldRetry: (e) => {

					var we = e as WebException;
					if (we == null) { //unexpected exception, retry
						return Task.FromResult (true);
					}
					var resp = we.Response as HttpWebResponse;
					if (resp == null) {//no response, retry
						return Task.FromResult (true);
					}
					int statusCode = (int)resp.StatusCode;
					if (resp.StatusCode == HttpStatusCode.NotModified || (statusCode > 399 && statusCode < 500)) {
						// we *don't* want to retry these errors
						// NotModified means we need to use the cache
						// 4xx codes are client errors, and obviously wouldn't be resolved by retry
						return Task.FromResult (false);
					}
					// This attempt's answer is dropped for the retry, so its connection is given back.
					resp.Close ();
					return Task.FromResult (true);
				}).ConfigureAwait (false);
				var resp = webResp as HttpWebResponse;
				result = new CacheResponse (RequestUri, resp);
			} catch (WebException we) {
				HttpWebResponse resp = we.Response as HttpWebResponse;
				if (resp != null) {
					int statusCode = (int)resp.StatusCode;
					if (resp.StatusCode == HttpStatusCode.NotModified || (statusCode > 399 && statusCode < 500)) {
						result = new CacheResponse (RequestUri, resp);
						return result;
					}
				}
				// After the retries run out on server or network errors, the last answer is closed
				// and the method returns null rather than throwing.
				resp?.Close ();
				result = null;
			} catch (OperationCanceledException) {
				// Cancellation and any non-web error reach the caller unchanged.
				throw;
			} catch {
				throw;
			}
			return result;
		}

		protected virtual HttpWebRequest MakeRequest ()
		{
			var request = HttpWebRequest.CreateHttp (RequestUri);
			// The instance UserAgent wins; otherwise the app-wide default is used, and with
			// neither the request keeps its own default.
			if (!string.IsNullOrWhiteSpace (UserAgent)) {
				request.UserAgent = UserAgent;
			} else if (!string.IsNullOrWhiteSpace (AppCore.DefaultUserAgent)) {
				request.UserAgent = AppCore.DefaultUserAgent;
			}
			if (CachePolicy != null || DefaultCachePolicy != null) {
				// A per-instance policy overrides the static default.
				request.CachePolicy = CachePolicy ?? DefaultCachePolicy;
			}
			// Gzip and deflate bodies are decompressed before the handler sees them.
			request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
			return request;
		}

		public virtual Task HandleResponseAsync (CacheResponse response, CancellationToken cancellationToken)
		{
			// A canceled token returns a canceled task without queuing work.
			if (cancellationToken.IsCancellationRequested) {
				return TaskUtil.FromCanceled (cancellationToken);
			}
			return Task.Run (() => {
				cancellationToken.ThrowIfCancellationRequested ();
				HandleResponseSync (response);
			}, cancellationToken);
		}

		/// <summary>
		/// Receives null when no usable response was obtained, so implementations must handle it;
		/// it may run on a thread-pool thread.
		/// </summary>
		public abstract void HandleResponseSync (CacheResponse response);
	}
}
