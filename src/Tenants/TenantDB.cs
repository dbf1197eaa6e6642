/*
 * Keeps tenants from the API and their per-tenant settings in SQLite, and downloads icons and
 * splash images to files. Page fetches, searches and current-tenant refreshes all pass through
 * Store, which upserts each tenant and adds a settings row only if none exists. The current tenant
 * is the id saved under current_tenant in PersistentLayer, looked up in the tenant table. Icon
 * paths are saved to settings rows, and the splash path to PersistentLayer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GaldaLin.TouchApp.Viewer.API;
using GaldaLin.TouchApp.Viewer.MultiTenant;
using SQLiteConnection = SQLite.Net.SQLiteConnection;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// Tenants fetched from the API and their settings, in SQLite. Every stored tenant has a
	/// settings row.
	/// </summary>
	class TenantDB : ITenantDB
	{
		const string TAG = "TenantDB";
		static readonly HttpClient _http = new HttpClient ();
		readonly SQLiteConnection _db;

		public TenantDB (SQLiteConnection db)
		{
			_db = db;
			_db.CreateTable<Tenant> ();
			_db.CreateTable<TenantSettings> ();
		}

		/// <summary>
		/// An unset preference gives 0, and Find gives null when no row has the saved id.
		/// </summary>
		public Tenant CurrentTenant {
			get {
				// No current tenant, or the master (0): callers keep the app's own home, footer and share text.
				return FindTenant (PersistentLayer.Instance.GetInt ("current_tenant", 0));
			}
		}

		public IEnumerable<Tenant> Tenants {
			get { return _db.Table<Tenant> ().ToList (); }
		}

		public async Task UpdateCurrentTenant ()
		{
			var current = CurrentTenant;
			// Without a current tenant nothing is fetched; a null reply leaves the stored row
			// unchanged.
			if (current == null) {
				return;
			}
			var tenant = await ANApi.FetchTenantAsync (AppCore.CurrentAppInfo.AppId, current.Id).ConfigureAwait (false);
			if (tenant != null) {
				Store (new [] { tenant });
			}
		}

		public Tenant ConstructMasterTenant ()
		{
			var app = AppCore.CurrentAppInfo;
			return new Tenant {
				Id = 0,
				Name = string.IsNullOrWhiteSpace (app.MasterAppAlias) ? "Master" : app.MasterAppAlias,
				Url = app.WebUrl,
				FooterUrl = app.FooterBaseUri,
				ShareContent = app.ShareContent,
			};
		}

		public Tenant FindTenant (int id)
		{
			return _db.Find<Tenant> (id);
		}

		public TenantSettings FindSettings (int tenantId)
		{
			return _db.Find<TenantSettings> (tenantId);
		}

		public void UpdateSetting (TenantSettings settings)
		{
			_db.InsertOrReplace (settings);
		}

		public void UnsubscribeAllTenants ()
		{
			_db.Execute ("UPDATE TenantSettings SET Notify = ?", false);
		}

		/// <summary>
		/// The push tags: the app's own, and one for each subscribed tenant.
		/// </summary>
		public IEnumerable<string> NotifyList ()
		{
			// With app id 7 and tenants 3 and 5 subscribed, the list is app_7, tenant_3, tenant_5;
			// the app tag always comes first.
			var tags = new List<string> { "app_" + AppCore.CurrentAppInfo.AppId };
			tags.AddRange (_db.Table<TenantSettings> ().Where (s => s.Notify).ToList ().Select (s => "tenant_" + s.TenantId));
			return tags;
		}

		public async Task<TenantPage> fetchPageList (int page)
		{
			var result = await ANApi.FetchMoreTenantsAsync (AppCore.CurrentAppInfo.AppId, page, 0);
			if (result != null) {
				Store (result.List);
			}
			return result;
		}

		public async Task<IEnumerable<Tenant>> searchTenantList (string searchFilter)
		{
			// A null search reply becomes an empty list, so callers never get null and Store has
			// nothing to do.
			var found = (await ANApi.FetchSearchTenantsAsync (AppCore.CurrentAppInfo.AppId, searchFilter))?.ToList () ?? new List<Tenant> ();
			Store (found);
			return found;
		}

		void Store (IEnumerable<Tenant> tenants)
		{
			foreach (var t in tenants) {
				_db.InsertOrReplace (t);
				// An existing settings row is kept, so Notify and the icon path survive a refresh;
				// a new row starts unsubscribed with no icon path.
				if (FindSettings (t.Id) == null) {
					_db.Insert (new TenantSettings { TenantId = t.Id });
				}
			}
		}

		public IEnumerable<Tenant> FindMissingIcons ()
		{
			return Tenants.Where (t => !string.IsNullOrWhiteSpace (t.IconUrl)).Where (t => {
				var s = FindSettings (t.Id);
				// An icon is needed when the settings row, its stored path or the file at that
				// path is missing.
				return s == null || s.IconFileLoc == null || !File.Exists (s.IconFileLoc);
			}).ToList ();
		}

		public async Task<int> DownloadIcon (Tenant tenant, CancellationToken cancellationToken)
		{
			if (string.IsNullOrWhiteSpace (tenant.IconUrl)) {
				return 0;
			}
			string path;
			// Only HttpRequestException, which EnsureSuccessStatusCode throws for a failed status,
			// is caught; cancellation and file errors reach the caller. The result is the tenant
			// id on success and 0 when there is no URL or the request failed.
			try {
				path = await Download (tenant.IconUrl, cancellationToken).ConfigureAwait (false);
			} catch (HttpRequestException e) {
				TraceLog.Warn (TAG, "No icon for tenant {0}: {1}", tenant.Id, e.Message);
				return 0;
			}
			var settings = FindSettings (tenant.Id) ?? new TenantSettings { TenantId = tenant.Id };
			settings.IconFileLoc = path;
			UpdateSetting (settings);
			return tenant.Id;
		}

		public async Task DownloadSplash (Tenant tenant)
		{
			if (string.IsNullOrWhiteSpace (tenant.SplashUrl)) {
				return;
			}
			var path = await Download (tenant.SplashUrl, CancellationToken.None).ConfigureAwait (false);
			// Both keys are written only after the file is saved; LoadTenant compares
			// current_splash_url with the tenant's splash URL to decide whether to download again.
			PersistentLayer.Instance.Edit ()
				.PutString ("tenant_splash_Location", path)
				.PutString ("current_splash_url", tenant.SplashUrl)
				.Commit ();
		}

		public void ScheduleDownloadSplash (Tenant tenant)
		{
			// The task is not awaited; only a faulted download is logged, and a successful one
			// needs no continuation.
			DownloadSplash (tenant).ContinueWith (t => TraceLog.Unexpected (TAG, t.Exception, "ScheduleDownloadSplash"),
				TaskContinuationOptions.OnlyOnFaulted);
		}

		static async Task<string> Download (string url, CancellationToken cancellationToken)
		{
			using (var res = await _http.GetAsync (url, cancellationToken).ConfigureAwait (false)) {
				res.EnsureSuccessStatusCode ();
				var path = AppCore.GetUniqueFilePath (AppCore.DataPath);
				File.WriteAllBytes (path, await res.Content.ReadAsByteArrayAsync ().ConfigureAwait (false));
				return path;
			}
		}
	}
}
