using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GaldaLin.TouchApp.Viewer.MultiTenant;
using SQLite;

namespace GaldaLin.TouchApp.Viewer
{
	public class Tenant
	{
		[PrimaryKey]
		public int Id { get; set; }
		public string Name { get; set; }
		public string IconUrl { get; set; }
		public string FooterUrl { get; set; }
		public string SplashUrl { get; set; }
		public string Url { get; set; }
		public int DisplayOrder { get; set; }
		public bool Hidden { get; set; }
		public string ShareContent { get; set; }
	}

	/// <summary>
	/// Per-tenant settings kept on the device: whether its pushes are wanted, and its icon file.
	/// </summary>
	public class TenantSettings
	{
		[PrimaryKey]
		public int TenantId { get; set; }
		public bool Notify { get; set; }
		public string IconFileLoc { get; set; }
	}

	interface ITenantDB
	{
		/// <summary>
		/// Null until a tenant was chosen; id 0 is the master app.
		/// </summary>
		Tenant CurrentTenant { get; }
		IEnumerable<Tenant> Tenants { get; }
		Task UpdateCurrentTenant ();
		Tenant ConstructMasterTenant ();
		Tenant FindTenant (int id);
		TenantSettings FindSettings (int tenantId);
		void UpdateSetting (TenantSettings settings);
		void UnsubscribeAllTenants ();
		IEnumerable<string> NotifyList ();
		Task<TenantPage> fetchPageList (int page);
		Task<IEnumerable<Tenant>> searchTenantList (string searchFilter);
		IEnumerable<Tenant> FindMissingIcons ();
		Task<int> DownloadIcon (Tenant tenant, CancellationToken cancellationToken);
		Task DownloadSplash (Tenant tenant);
		void ScheduleDownloadSplash (Tenant tenant);
	}
}

namespace GaldaLin.TouchApp.Viewer.MultiTenant
{
	/// <summary>
	/// One page of tenants; the server reports how many pages there are.
	/// </summary>
	public class TenantPage
	{
		public TenantPage (IEnumerable<Tenant> list, int pageNum, int tenantCount, int nonHiddenCount)
		{
			List = list;
			TotalPage = pageNum;
		}

		public IEnumerable<Tenant> List { get; }
		public int TotalPage { get; }
	}
}
