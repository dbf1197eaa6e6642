using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GaldaLin.TouchApp.Viewer.Common.Helpers
{
	/// <summary>
	/// Makes a tenant the current one, as picking it in the chooser does: its splash when it
	/// changed, push for this tenant only, the saved choice and analytics. Then calls onLoaded.
	/// </summary>
	public class TenantHelper
	{
		const string TAG = "TenantHelper";
		readonly Action _onLoaded;

		public TenantHelper (Action onLoaded)
		{
			_onLoaded = onLoaded;
		}

		public async Task<IDictionary<string, string>> LoadTenant (Tenant tenant)
		{
			try {
				var oldSplashUrl = PersistentLayer.Instance.GetString ("current_splash_url", null);
				if (string.IsNullOrWhiteSpace (oldSplashUrl) || oldSplashUrl != tenant.SplashUrl) {
					await AppCore.TenantDB.DownloadSplash (tenant);
				}

				var settings = AppCore.TenantDB.FindSettings (tenant.Id);
				AppCore.TenantDB.UnsubscribeAllTenants ();
				if (settings != null) {
					settings.Notify = true;
					AppCore.TenantDB.UpdateSetting (settings);
				}
				PersistentLayer.Instance.Edit ().PutInt ("current_tenant", tenant.Id).Commit ();
				AppCore.Analytics.SetTenant (tenant.Id);
			} catch (Exception e) {
				TraceLog.Unexpected (TAG, e, "LoadTenant");
				return new Dictionary<string, string> { { "Status", "Error" }, { "Message", "Failed" } };
			}
			_onLoaded?.Invoke ();
			return new Dictionary<string, string> { { "Status", "Success" }, { "Message", tenant.Name } };
		}
	}
}
