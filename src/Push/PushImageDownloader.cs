using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// What a push message's link points at: its kind from the server's content type, and for a
	/// video-site link the preview image.
	/// </summary>
	public class PushImageDownloader
	{
		const string TAG = "PushImageDownloader";
		static readonly HttpClient _http = new HttpClient ();
		static readonly Regex _youTube = new Regex (@"(?:youtube\.com/(?:watch\?(?:.*&)?v=|embed/)|youtu\.be/)([\w-]{11})", RegexOptions.IgnoreCase);
		readonly string _url;

		public PushImageDownloader (string url)
		{
			_url = url;
		}

		public Uri VideoImageUri { get; private set; }

		/// <summary>
		/// One of "image", "video", "audio", "excel", "doc", or "html" for a page or anything unknown.
		/// </summary>
		public async Task<string> GetImageType ()
		{
			string type;
			try {
				using (var res = await _http.SendAsync (new HttpRequestMessage (HttpMethod.Head, _url))) {
					type = res.Content.Headers.ContentType?.MediaType ?? "";
				}
			} catch (Exception e) {
				TraceLog.Warn (TAG, "Could not get the type of {0}: {1}", _url, e.Message);
				return "html";
			}
			if (type.StartsWith ("image/")) return "image";
			if (type.StartsWith ("video/")) return "video";
			if (type.StartsWith ("audio/")) return "audio";
			if (type.Contains ("excel") || type.Contains ("spreadsheet")) return "excel";
			if (type.Contains ("msword") || type.Contains ("wordprocessing") || type == "application/pdf") return "doc";
			return "html";
		}

		public Task<bool> CheckVideoUrls ()
		{
			var m = _youTube.Match (_url ?? "");
			if (m.Success) {
				VideoImageUri = new Uri ("https://img.youtube.com/vi/" + m.Groups [1].Value + "/0.jpg");
			}
			return Task.FromResult (m.Success);
		}

		/// <summary>
		/// The page's title text, or its address when it has none or cannot be read.
		/// </summary>
		public static async Task<string> GetPageTitle (string url)
		{
			try {
				var html = await _http.GetStringAsync (url);
				var m = Regex.Match (html, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
				if (m.Success && !string.IsNullOrWhiteSpace (m.Groups [1].Value)) {
					return WebUtility.HtmlDecode (m.Groups [1].Value.Trim ());
				}
			} catch (Exception e) {
				TraceLog.Warn (TAG, "Could not read title of {0}: {1}", url, e.Message);
			}
			return url;
		}
	}
}
