/*
 * Fetches app info from the web service and merges it into the stored current app info.
 * GetAppInfoAsync queries either by email and app id or, without arguments, by the bundle's member
 * and app ids, sharing one in-flight request among concurrent callers. UpdateAppInfo is throttled
 * to once an hour through a persisted timestamp and refreshes the tenant first in multi-tenant
 * apps. It then copies selected server fields onto a copy of the current info and saves it through
 * AppCore. GetAppViewAsync runs a separate service call for an application view.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using GaldaLin.TouchApp.Utils;
using GaldaLin.TouchApp.Viewer.Android.Webservice;
using GaldaLin.TouchApp.Viewer.Utils;

namespace GaldaLin.TouchApp.Viewer
{
	public static class AppInfoCache
	{
		const string TAG = "AppInfoCache";
		/// <summary>
		/// The shared request of the parameterless GetAppInfoAsync; read and replaced only under
		/// _lock.
		/// </summary>
		static Task<AppInfo> _getTask = null;
		static readonly object _lock = new object ();

		public static Task<AppInfo> GetAppInfoAsync (string email, string appId)
		{
			// Blank or whitespace values are rejected with ArgumentNullException, not only null
			// ones.
			if (string.IsNullOrWhiteSpace (email)) {
				throw new ArgumentNullException ("email");
			}

			if (string.IsNullOrWhiteSpace (appId)) {
				throw new ArgumentNullException ("appId");
			}

			return Task.Run (() => GetAppInfoInternal (email, appId));
		}

		public static Task<AppInfo> GetAppInfoAsync ()
		{
			lock (_lock) {
				// A running request is reused; a completed one, whether it succeeded, faulted or
				// was canceled, is replaced by a fresh call, so no result outlives its request.
				if (_getTask == null || _getTask.IsCompleted) {
					var info = AppCore.BundleAppInfo;
					_getTask = Task.Run (() => GetAppInfoInternal (info.MemberId, info.AppId));
				}
				return _getTask;
			}
		}

		static AppInfo GetAppInfoInternal (string email, string appId)
		{
			using (var d = new Data ()) {
				d.Url = AppCore.BuildInfoData.WebServiceAddress;
				AppInfoRoot root = d.GetAppInfo (email, appId);
				// A null root from the service becomes a null AppInfo, which UpdateAppInfo reads
				// as the app no longer being active.
				if (root == null) {
					return null;
				}
				return root.ToPortable ();
			}
		}

		static AppInfo GetAppInfoInternal (int memberId, int appId)
		{
			using (var d = new Data ()) {
				d.Url = AppCore.BuildInfoData.WebServiceAddress;
				AppInfoRoot root = d.GetAppInfo2 (memberId, appId);
				if (root == null) {
					return null;
				}
				return root.ToPortable ();
			}
		}

		public static void ResetAppInfoTimeout ()
		{
			// With the key removed, the next UpdateAppInfo reads DateTime.MinValue and runs at
			// once.
			PersistentLayer.Instance.Edit ().RemoveKey ("next_appinfo_check").Commit ();
		}

		public static async Task<bool> UpdateAppInfo (CancellationToken cancelToken = new CancellationToken ())
		{
			if (AppCore.IsPreviewApp) {
				return false;
			}
			cancelToken.ThrowIfCancellationRequested ();
			// Example: a check at 10:00 UTC stores 11:00; calls before 11:00 return false without
			// contacting the service.
			var nextCheck = PersistentLayer.Instance.GetDateTime ("next_appinfo_check", DateTime.MinValue);
			if (nextCheck > DateTime.UtcNow ) {
				return false;
			}
			TraceLog.Verbose (TAG, "Updating AppInfo");
			// The next check time is stored before any network work, so a failed or canceled
			// update also waits an hour unless ResetAppInfoTimeout is called.
			nextCheck = DateTime.UtcNow.AddHours (1);
			PersistentLayer.Instance.Edit ()
						.PutDateTime("next_appinfo_check", nextCheck)
					  .Commit ();
			if (AppCore.IsMulti) {
				try {
					// A tenant refresh failure is logged and rethrown, so the app info is not
					// fetched in that run.
					await AppCore.TenantDB.UpdateCurrentTenant ();
				} catch (Exception e) {
					TraceLog.Unexpected (TAG, e, "UpdateTenantList failed in AppInfoCache.UpdateAppInfo");
					throw;
				}
			}
			cancelToken.ThrowIfCancellationRequested ();
			var newInfo = await GetAppInfoAsync ().ConfigureAwait (false);
			cancelToken.ThrowIfCancellationRequested ();
			try {
				// Fields are changed on a stream copy, so the cached CurrentAppInfo is not altered
				// until SaveAppInfo has written the file.
				var curInfo = AppCore.CurrentAppInfo.StreamCopy ();
				if (newInfo == null) {
					TraceLog.Warn(TAG, "Webservice returned null for AppInfo, assuming App is no longer active");
					curInfo.IsActive = false;
					curInfo.CanPreview = false;
				} else {
					curInfo.IsActive = newInfo.IsActive;
					curInfo.CanPreview = newInfo.CanPreview;
					curInfo.DisabledUri = newInfo.DisabledUri;
					curInfo.EnableZoom = newInfo.EnableZoom;
					curInfo.EnableZoomUI = newInfo.EnableZoomUI;
					curInfo.Orientation = newInfo.Orientation;
					curInfo.UserAgent = newInfo.UserAgent;
					curInfo.FooterBaseUri = newInfo.FooterBaseUri;
					curInfo.MultiTenantTitle = newInfo.MultiTenantTitle;
					curInfo.EnableGATrackingIDAndroid = newInfo.EnableGATrackingIDAndroid;
					curInfo.EnableGATrackingIDiOS = newInfo.EnableGATrackingIDiOS;
					curInfo.GATrackingIDAndroid = newInfo.GATrackingIDAndroid;
					curInfo.GATrackingIDiOS = newInfo.GATrackingIDiOS;
					curInfo.CacheEnabledAndroid = newInfo.CacheEnabledAndroid;
					curInfo.CacheEnablediOS = newInfo.CacheEnablediOS;
					curInfo.ShareContent = newInfo.ShareContent;
					curInfo.TenantHeaderAppAlias = newInfo.TenantHeaderAppAlias;
					curInfo.MasterAppAlias = newInfo.MasterAppAlias;
					curInfo.MessagesAlias = newInfo.MessagesAlias;
					curInfo.WalkThroughAlias = newInfo.WalkThroughAlias;
					curInfo.ShowWalkThrough = newInfo.ShowWalkThrough;
					curInfo.ShowTourOnStart = newInfo.ShowTourOnStart;
					curInfo.ChooseTenantAlias = newInfo.ChooseTenantAlias;
					curInfo.ShareMessageAlias = newInfo.ShareMessageAlias;
					curInfo.OpenInSafariApp = newInfo.OpenInSafariApp;
					curInfo.WindowBehaviorExceptions = newInfo.WindowBehaviorExceptions;
					curInfo.ShowChooseTenant = newInfo.ShowChooseTenant;
					// The start URL changes only to a non-blank, well-formed absolute URI that
					// differs from the current one; every other listed field is taken from the
					// server as is.
					if (string.IsNullOrWhiteSpace(newInfo.WebUrl) || !Uri.IsWellFormedUriString(newInfo.WebUrl, UriKind.Absolute)) {
						TraceLog.Error (TAG, string.Format ("WebUrl '{0}' is invalid, not updating starting url", newInfo.WebUrl));
					} else if (curInfo.WebUrl != newInfo.WebUrl) {
						TraceLog.Info (TAG, string.Format ("Setting start url to {0}", newInfo.WebUrl));
						curInfo.WebUrl = newInfo.WebUrl;
					}
				}
				await AppCore.SaveAppInfo(curInfo).ConfigureAwait(false);
				// true means the info was fetched and saved; false means a preview app or the hour
				// had not yet passed.
				return true;
			} catch (Exception e) {
				TraceLog.Unexpected (TAG, e, "UpdateAppInfo");
				throw;
			}
		}

		/// <summary>
		/// Gets the app view async.
		/// </summary>
		/// <returns>The app view async.</returns>
		/// <param name="email">Email.</param>
		/// <param name="appId">App identifier.</param>
		public static Task<GaldaLin.TouchApp.Viewer.Android.Webservice.ApplicationView> GetAppViewAsync (string email, string appId)
		{
			return GetAppViewAsync (email, appId, CancellationToken.None);
		}

		/// <summary>
		/// Gets the app view async.
		/// </summary>
		/// <returns>The app view async.</returns>
		/// <param name="email">Email.</param>
		/// <param name="appId">App identifier.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		public static Task<GaldaLin.TouchApp.Viewer.Android.Webservice.ApplicationView> GetAppViewAsync (string email, string appId, System.Threading.CancellationToken cancellationToken)
		{
			// An already canceled token yields a canceled task without starting work; the token
			// passed to Task.Run also cancels work that has not started.
			if (cancellationToken.IsCancellationRequested) {
				return TaskUtil.FromCanceled<GaldaLin.TouchApp.Viewer.Android.Webservice.ApplicationView> (cancellationToken);
			}
			return Task.Run<GaldaLin.TouchApp.Viewer.Android.Webservice.ApplicationView> (() => {
				
				using(var d = new GaldaLin.TouchApp.Viewer.Android.Webservice.Data()){
					d.Url = AppCore.BuildInfoData.WebServiceAddress;
					// Checked again on the worker thread; once the service call has begun the
					// token is no longer observed.
					cancellationToken.ThrowIfCancellationRequested();
					return d.InfoObj (email, appId);
				}
			}, cancellationToken);
		}
	}
}
