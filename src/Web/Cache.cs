using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// A response as the cache needs it: status, content type and body.
	/// </summary>
	public class CacheResponse
	{
		public CacheResponse (Uri requestUri, HttpWebResponse response)
		{
			RequestUri = requestUri;
			if (response == null) {
				return;
			}
			using (response) {
				StatusCode = (int)response.StatusCode;
				ContentType = response.ContentType;
				using (var s = response.GetResponseStream ())
				using (var ms = new MemoryStream ()) {
					s.CopyTo (ms);
					Body = ms.ToArray ();
				}
			}
		}

		public Uri RequestUri { get; }
		public int StatusCode { get; }
		public string ContentType { get; set; }
		public byte[] Body { get; set; }
	}

	/// <summary>
	/// Offline copies of pages under the data dir, one file a URL.
	/// </summary>
	public class Cache
	{
		const string TAG = "Cache";
		readonly object _lock = new object ();

		public static Cache Instance { get; } = new Cache ();

		public bool Enabled {
			get { return AppCore.CurrentAppInfo?.CacheEnabledAndroid == true; }
		}

		public async Task ExecuteUpdates (ConcurrentBag<BaseCacheRequest> updates, CancellationToken cancellationToken)
		{
			var tasks = new List<Task> ();
			BaseCacheRequest request;
			while (updates.TryTake (out request)) {
				tasks.Add (request.DoRequestAsync (cancellationToken));
			}
			await Task.WhenAll (tasks).ConfigureAwait (false);
		}

		string PathFor (Uri uri)
		{
			using (var sha = SHA1.Create ()) {
				var name = string.Concat (sha.ComputeHash (Encoding.UTF8.GetBytes (uri.AbsoluteUri)).Select (b => b.ToString ("x2")));
				return Path.Combine (AppCore.DataPath, "webcache", name);
			}
		}

		/// <summary>
		/// A 304 keeps the entry as it is, a 4xx drops it, anything else with a body replaces it.
		/// </summary>
		public void Store (CacheResponse response)
		{
			if (response == null || response.StatusCode == 304) {
				return;
			}
			var path = PathFor (response.RequestUri);
			lock (_lock) {
				if (response.StatusCode >= 400 && response.StatusCode < 500) {
					File.Delete (path);
					return;
				}
				if (response.Body == null) {
					return;
				}
				Directory.CreateDirectory (Path.GetDirectoryName (path));
				using (var w = new BinaryWriter (File.Create (path))) {
					w.Write (response.ContentType ?? "text/html");
					w.Write (response.Body.Length);
					w.Write (response.Body);
				}
			}
			TraceLog.Verbose (TAG, "Cached {0}", response.RequestUri);
		}

		public CacheResponse Get (Uri uri)
		{
			var path = PathFor (uri);
			lock (_lock) {
				if (!File.Exists (path)) {
					return null;
				}
				using (var r = new BinaryReader (File.OpenRead (path))) {
					return new CacheResponse (uri, null) { ContentType = r.ReadString (), Body = r.ReadBytes (r.ReadInt32 ()) };
				}
			}
		}
	}

	/// <summary>
	/// Fetches one URL and writes the answer into the cache. A hard refresh bypasses the HTTP cache.
	/// </summary>
	class CacheEntryRequest : BaseCacheRequest
	{
		public CacheEntryRequest (Uri requestUri, bool hardRefresh) : base (requestUri)
		{
			if (hardRefresh) {
				CachePolicy = new HttpRequestCachePolicy (HttpRequestCacheLevel.Reload);
			}
		}

		public override void HandleResponseSync (CacheResponse response)
		{
			Cache.Instance.Store (response);
		}
	}
}
