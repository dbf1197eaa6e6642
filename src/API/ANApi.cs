using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Android.Runtime;
using Newtonsoft.Json;
using GaldaLin.TouchApp.Network;
using GaldaLin.TouchApp.Viewer.MultiTenant;
using GaldaLin.TouchApp.PushLog;

namespace GaldaLin.TouchApp.Viewer.API
{
    static public class ANApi
	{
		/// <summary>
		/// Make client. Initialze it before use
		/// </summary>
		/// <returns>The client.</returns>
		/// <exception cref="InvalidOperationException">If URL or TOKEN is empty</exception>
		static HttpClient MakeClient()
		{
            // Both the base URL and the token must be present before any request is built; a
            // relative or malformed URL still fails below, in the Uri constructor.
            if (String.IsNullOrWhiteSpace(AppCore.BuildInfoData.APIv2Url) || String.IsNullOrWhiteSpace(AppCore.BuildInfoData.APIv2Token))
            {
                TraceLog.Error(TAG, "No API Url or Token provided");
                throw new InvalidOperationException("No API Url or Token provided");
            }

			// A new handler and client are made on every call, so no state is shared between
			// requests; each caller disposes its client, and the handler with it.
			var handler = new HttpClientHandler ();
			if (handler.SupportsAutomaticDecompression)
			{
				handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			}

			var client = new HttpClient (handler) {
				BaseAddress = new Uri (AppCore.BuildInfoData.APIv2Url, UriKind.Absolute)
			};

			client.DefaultRequestHeaders.Accept.Clear ();
			client.DefaultRequestHeaders.Accept.Add (new MediaTypeWithQualityHeaderValue ("application/json"));

			// Setting API Key instead of Authentication Token
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AppCore.BuildInfoData.APIv2Token);

			var products = client.DefaultRequestHeaders.UserAgent;
			products.Clear ();
			products.TryParseAdd (AppCore.DefaultUserAgent);

			return client;
		}

		const string TAG = nameof (ANApi);

		/// <summary>
		/// テナント一覧リストを取ってくる（API経由）
		/// </summary>
		/// <returns>Tenants. null is failed.</returns>
		public static async Task<IEnumerable<Tenant>> FetchTenantsAsync (int appId)
		{
		try
		{
			using var client = MakeClient ();
			var res = await client.GetAsync ("/v1.0/ta/apps/"+appId+"/tenants/").ConfigureAwait (false);
			// An error status throws, so an error reply body is never read as data.
			res.EnsureSuccessStatusCode ();
			var serialized = await res.Content.ReadAsStringAsync ().ConfigureAwait (false);
				var tenants = JsonConvert.DeserializeObject <IEnumerable<TenantAPIResponse>>(serialized);

			// Select is lazy, so ToTenant runs when the caller enumerates, outside this try block.
			return tenants.Select (a => a.ToTenant ());
		} catch (Exception x) {
				HandleException (x, "Fetch Tenants");
				return null;
		}
		}

		// ページ単位でのテナント取得処理
		public static async Task<TenantPage> FetchMoreTenantsAsync(int appId, int page, int displayCount)
		{
			try
			{
				using var client = MakeClient();
				// displayCount is accepted but never sent; the server decides how many tenants a
				// page holds.
				var res = await client.GetAsync("/v1.0/ta/apps/" + appId + "/tenants/?page=" + page).ConfigureAwait(false);
				res.EnsureSuccessStatusCode();
				var serialized = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
				var tenantpageapi = JsonConvert.DeserializeObject<TenantPageAPIResponse>(serialized);


				// A reply without a tenant list makes Select throw, since Tenant would be null.
				return new TenantPage(tenantpageapi.Tenant.Select(a => a.ToTenant()), tenantpageapi.PageNum, tenantpageapi.TenantCount, tenantpageapi.NonHiddenCount);
			}
			catch (Exception x)
			{
				HandleException(x, "Fetch Tenants");
				return null;
			}
		}

		public static async Task<IEnumerable<Tenant>> FetchSearchTenantsAsync (int appId, string searchFilter)
		{
			try
			{
				using var client = MakeClient ();
				// A null filter becomes an empty keyword, and escaping keeps characters like '&'
				// or spaces from breaking the query string.
				var res = await client.GetAsync ("/v1.0/ta/apps/"+appId+"/tenants/?keyword="+Uri.EscapeDataString (searchFilter ?? "")).ConfigureAwait (false);
				res.EnsureSuccessStatusCode ();
				var serialized = await res.Content.ReadAsStringAsync ().ConfigureAwait (false);
				var tenants = JsonConvert.DeserializeObject <IEnumerable<TenantAPIResponse>>(serialized);

				return tenants.Select (a => a.ToTenant ());
			} catch (Exception x) {
				HandleException (x, "Fetch Tenants");
				return null;
			}
		}

		/// <summary>
		/// API経由でTenant情報を取得する（マルチアプリ対応）。
		/// </summary>
		public static async Task<Tenant> FetchTenantAsync (int appId, int tenantId)
		{
			try
			{
				using var client = MakeClient ();
				var res = await client.GetAsync ("/v1.0/ta/apps/" + appId + "/tenants/" + tenantId + "/").ConfigureAwait (false);
				res.EnsureSuccessStatusCode ();
				var serialized = await res.Content.ReadAsStringAsync ().ConfigureAwait (false);
				var tenant = JsonConvert.DeserializeObject <TenantAPIResponse>(serialized);

				return tenant.ToTenant ();
			} catch (Exception x) {
				HandleException (x, nameof (FetchTenantAsync));
				return null;
			}
		}

		/// <summary>
		/// Flush Applicatin Info from API Server.
		/// </summary>
		/// <returns>Applylatin Info. null is omit/failed.</returns>
		/// <param name="appId">App identifier.</param>
		public static async Task<ApplicatInfo> FetchApplicationInfoAsync (int appId)
		{
			try
			{
				using var client = MakeClient ();
				var res = await client.GetAsync ("/v1.0/ta/apps/" + appId + "/").ConfigureAwait (false);
				res.EnsureSuccessStatusCode ();
				var serialized = await res.Content.ReadAsStringAsync ().ConfigureAwait (false);
				var page = JsonConvert.DeserializeObject <AppInfoAPIPageResponse>(serialized);

				return page.AppInfo;

			} catch (Exception x) {
				HandleException (x, "Fetch Tenants");
				return null;
			}
		}

		/// <summary>
		/// Flush Push Notification Log from API Server.
		/// </summary>
		/// <returns>Log List. null is omit/failed.</returns>
		/// <param name="appId">App identifier</param>
		/// <param name="tenantIds">Tenant identifiers</param>
		public static async Task<IEnumerable<Logs>> FetchPushHistoryAsync (int appId, IEnumerable<int> tenantIds = null)
		{
			try
			{
				using var client = MakeClient ();
				var builder = new StringBuilder ("/v1.0/ta/apps/" + appId + "/pushlogs/");

				if (null != tenantIds && tenantIds.Any())
				{
					// Each id becomes its own "tenant=" pair; for ids 3 and 7 the query is
					// "?tenant=3&tenant=7". The Any check above keeps Aggregate from throwing on
					// an empty sequence.
					var qs = tenantIds.
						Select (id => string.Format ("tenant={0}", id)).
						Aggregate ((acc, x) => acc + "&" + x);
					builder.AppendFormat ("?{0}", qs);
				}

				// Clearing every default header drops the Bearer token, the Accept header and the
				// User-Agent set by MakeClient, so this request goes out with none of them.
				client.DefaultRequestHeaders.Clear ();

				var res = await client.GetAsync (builder.ToString ()).ConfigureAwait (false);
				res.EnsureSuccessStatusCode ();
				var serialized = await res.Content.ReadAsStringAsync ().ConfigureAwait (false);
				var logs = JsonConvert.DeserializeObject <IEnumerable<PushAPIResponse>>(serialized);

				return logs.Select (a => a.ToLogs ());
			} catch (Exception x) {
				HandleException (x, "Push History");
				return null;
			}
		}

		/// <summary>
		/// Flush Push Notification Log from API Server.
		/// </summary>
		/// <returns>null is failure.</returns>
		/// <param name="appId">App identifier</param>
		/// <param name="logId">Log identifier</param>
		public static async Task<Logs> FetchPushLogAsync (int appId, int logId)
		{
			try
			{
				using var client = MakeClient ();

				// Clearing every default header drops the Bearer token, Accept and User-Agent;
				// this call is sent without authorization.
				client.DefaultRequestHeaders.Clear ();

				// This path does not start with the "/v1.0/ta/apps/" prefix the other calls use,
				// though it is still resolved against the same base address.
				var res = await client.GetAsync ("/pushlogs/api/" + appId + "/logs/" + logId + "/detail/").ConfigureAwait (false);
				res.EnsureSuccessStatusCode ();
				var serialized = await res.Content.ReadAsStringAsync ().ConfigureAwait (false);
				var log = JsonConvert.DeserializeObject <PushAPIResponse>(serialized);

				return log.ToLogs ();
			} catch (Exception x) {
				HandleException (x, "Fetch Push Log");
				return null;
			}
		}

		/// <summary>
		/// Logs a failure the callers turn into null; always returns true. The three known failure
		/// kinds are logged as warnings; anything else goes through TraceLog.Unexpected with the
		/// exception itself.
		/// </summary>
		static bool HandleException (Exception e, string methodName)
		{
			if (e is JsonException)
			{
				TraceLog.Warn (TAG, "JsonException reading in {0}", methodName);
				return true;
			}

			if (e is WebException)
			{
				TraceLog.Warn (TAG, "WebException in {0}", methodName);
				return true;
			}

			if (e is HttpRequestException)
			{
				TraceLog.Warn (TAG, "HttpRequest failure in {0}", methodName);
				return true;
			}

			TraceLog.Unexpected (TAG, e, methodName);
			return true;
		}
	}

	/// <summary>
	/// Container to transfer JSON list
	/// </summary>
	[Preserve (AllMembers = true)]
	public class TenantAPIResponse
	{
		public TenantAPIResponse ()
		{
		}

		public int   Id           { get; set; }
		public string  IconUrl    { get; set; }
		public string  FooterUrl  { get; set; }
		public string  SplashUrl  { get; set; }
		public string  Url        { get; set; }
		public int   DisplayOrder { get; set; }
		public string  DisplayName{ get; set; }
		public bool    Hidden     { get; set; }
		public string  ShareContent  { get; set; }
		public bool    Disabled   { get; set; }

		/// <summary>
		/// Disabled is not copied to Tenant, and the footer URL passes through GetFixedFooterUrl
		/// while the other URLs are copied as given.
		/// </summary>
		public Tenant ToTenant ()
		{
			return new Tenant
			{
				Id        = Id,
				Name      = DisplayName,
				IconUrl   = IconUrl,
				FooterUrl = AppCore.Instance.GetFixedFooterUrl (FooterUrl),
				SplashUrl = SplashUrl,
				Url       = Url,
				DisplayOrder = DisplayOrder,
				Hidden    = Hidden,
				ShareContent = ShareContent,
			};
		}
	}
}
