/*
 * Defines what the shared core exposes: app state flags, paths, the databases and analytics, the
 * bundled and current app info with ways to save or reload it, and helpers for unique file names
 * and footer URLs.
 */
using System.Threading.Tasks;
using GaldaLin.TouchApp.Viewer.Utils;

namespace GaldaLin.TouchApp.Viewer
{
	interface IAppCoreInstance
	{
		bool IsPreviewApp { get; }
		bool IsMulti { get; }
		bool IsDisabled { get; }
		string ShareContent { get; }
		string DataPath { get; }
		string DefaultUserAgent { get; }
		IFileSystemAdapter FileSys { get; }
		IPushLogDB PushLogDB { get; }
		ITenantDB TenantDB { get; }
		IFavoriteDB FavoriteDB { get; }
		IAnalytics Analytics { get; }
		BuildInfo BuildInfoData { get; }
		AppInfo BundleAppInfo { get; }
		AppInfo CurrentAppInfo { get; }
		Task SaveAppInfo (AppInfo info);
		void ReloadAppInfo ();
		string GetUniqueFilePath (string dir);
		string GetUniqueFileName (string dir);
		string GetFixedFooterUrl (string fUrl);
	}
}
