/*
 * Provides the shared core of the app: lazily loaded build and bundle app info, a current app info
 * cached in memory and persisted as appinfo.xml under DataPath, and helpers for share text, footer
 * URLs and unique file names. Platform subclasses supply the data path, file system, databases and
 * the two loaders. CurrentAppInfo prefers the saved file and falls back to the bundle. SaveAppInfo
 * queues writes on a single task chain, and DoSaveAppInfo swaps the cached copy only after a write
 * succeeds. ReloadAppInfo clears the cache so the next read goes back to disk, and mLock guards
 * both the cached current info and the save chain.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GaldaLin.TouchApp.Utils;
using GaldaLin.TouchApp.Viewer.Utils;
using System.Linq;

namespace GaldaLin.TouchApp.Viewer
{
	internal abstract class AppCoreBase : IAppCoreInstance
	{
		const string TAG = "AppCoreBase";
		protected AppInfo mCurAppInfo;
		protected Task mSaveCurInfoTask;
		protected AppInfo mBundleAppInfo;
		protected BuildInfo mBuildInfo;
		/// <summary>
		/// Guards mCurAppInfo and mSaveCurInfoTask; reads, reloads, queued saves and the post-write
		/// cache swap all take it.
		/// </summary>
		protected readonly object mLock = new object();
		public abstract string DataPath { get; }
		public abstract string DefaultUserAgent { get; }
		public abstract IFileSystemAdapter FileSys { get; }
		public abstract IPushLogDB PushLogDB { get; }
		public abstract ITenantDB TenantDB { get; }
		public abstract IFavoriteDB FavoriteDB { get; }
		public abstract IAnalytics Analytics { get; }
	
		protected abstract AppInfo LoadBundleAppInfo ();
		protected abstract BuildInfo LoadBuildInfo();
		protected AppCoreBase()
		{
		}

		public virtual bool IsPreviewApp {
			get { return BundleAppInfo.Build == AppInfo.BuildType.Preview; }
		}

		public virtual bool IsMulti { 
			get { return BundleAppInfo.IsMultiTenant; }
		}

		public virtual bool IsDisabled {
			// Preview builds are never reported disabled, whatever the current info says.
			get { return !IsPreviewApp & !CurrentAppInfo.IsActive; }
		}

		public virtual BuildInfo BuildInfoData { 
			get {
				// If loading throws, the field stays null, so after the exception is logged and
				// rethrown the next access tries the load again.
				if (mBuildInfo == null) {
					try{
						mBuildInfo = LoadBuildInfo ();
					} catch (Exception e) {
						TraceLog.Unexpected (TAG, e, "BuildInfoData");
						throw;
					}
				}
				return mBuildInfo;
			}
		}

		public virtual AppInfo BundleAppInfo { 
			get { 
				if (mBundleAppInfo == null) {
					// Only an IOException is swallowed: the property then returns null and retries
					// on the next access, while any other exception reaches the caller.
					try {
						mBundleAppInfo = LoadBundleAppInfo ();
					} catch (IOException) {
						TraceLog.Error (TAG, "Could not read AppInfo from assets");
					}
				}
				return mBundleAppInfo;
			}
		}

		public virtual AppInfo CurrentAppInfo { 
			get { 
				lock (mLock) {
					// A failed read leaves the field null, so the next access reads again instead
					// of keeping the failure.
					if (mCurAppInfo == null) {
						var path = Path.Combine (DataPath, "appinfo.xml");
						try {
							if (FileSys.FileExists (path)) {
								using (var f = FileSys.OpenRead (path)) {
									mCurAppInfo = AppInfo.FromStream (f);
								}
							} else {
								// With no saved file, the bundled info comes from the subclass
								// loader, not through the BundleAppInfo cache.
								mCurAppInfo = LoadBundleAppInfo ();
							}
						} catch (IOException) {
							TraceLog.Error (TAG, "Error reading Current AppInfo");
						}
					}
					return mCurAppInfo; 
				}
			}
		}

		/// <summary>
		/// Only drops the cache; the next CurrentAppInfo read loads appinfo.xml or the bundle
		/// again.
		/// </summary>
		public virtual void ReloadAppInfo(){
			lock (mLock) {
				mCurAppInfo = null;
			}
		}

		public virtual Task SaveAppInfo (AppInfo info)
		{
			if (info == null) {
				TraceLog.Warn (TAG, "Ignoring call to SaveCurrentAppInfo with null argument");
				// A null argument saves nothing but still returns the pending save, if any, so
				// callers can await earlier writes.
				return mSaveCurInfoTask ?? Task.FromResult (true);
			}
			lock (mLock) {
				// Each save is chained after the previous one so writes reach the file in call
				// order; ContinueWith runs the next save even when the earlier one faulted.
				if (mSaveCurInfoTask != null) {
					mSaveCurInfoTask = mSaveCurInfoTask.ContinueWith ((t) => {
						DoSaveAppInfo (info);
					});
				} else {
					mSaveCurInfoTask = Task.Run (() => {
						DoSaveAppInfo (info);
					});
				}
				return mSaveCurInfoTask;
			}
		}

		protected virtual void DoSaveAppInfo (AppInfo info)
		{
			var path = Path.Combine (DataPath, "appinfo.xml");
			try {
				using (var f = FileSys.OpenWrite (path)) {
					info.WriteToStream (f);
				}
				// The cache is updated only after the file was written, so a failed write leaves
				// the previous info in memory and faults the returned task.
				lock (mLock) {
					mCurAppInfo = info;
				}
			} catch (Exception e) {
				TraceLog.Unexpected (TAG, e, "DoSaveAppInfo");
				throw;
			}
		}
		public virtual string ShareContent {
			get {
				var content = this.CurrentAppInfo.ShareContent;

				if (IsMulti) {
					var currentTenant = TenantDB.CurrentTenant;
					// A tenant Id of 0, or a share text missing on either side, keeps the app's own.
					if (currentTenant != null && currentTenant.Id != 0 && content != null && currentTenant.ShareContent != null) {
						// Example: app text "Get it at X" and tenant text "Try Y" give "Get it at
						// Y"; the app text's last word is replaced by the tenant text's last word,
						// and runs of spaces collapse to one. A tenant text ending in a space
						// contributes an empty word.
						var pieces = content.Split(' ').Where (f=>!string.IsNullOrWhiteSpace(f)).ToList();
						string str = string.Empty;
						for (int i = 0; i < pieces.Count () - 1; i++) {
							str = str + pieces [i] + " ";
						}

						var append = currentTenant.ShareContent.Split (' ');
						str += append [append.Length - 1];

						content = str;
					}            
				}
				// Blank results, including a blank app text with no tenant override, come back as
				// null.
				if (String.IsNullOrWhiteSpace(content)) {
					return null;
				}
				return content;
			}
		}

		public virtual string GetFixedFooterUrl(string fUrl){
			if (string.IsNullOrWhiteSpace(fUrl)) {
				return null;
			}
			// fUrl is resolved against the APIv2 base: a relative path joins the base, an absolute
			// URL stands on its own, and anything Uri cannot combine yields null.
			Uri baseUri = new Uri(this.BuildInfoData.APIv2Url);
			Uri newUri;
			if (Uri.TryCreate (baseUri, fUrl, out newUri)) {
				return newUri.ToString(); 
			}
			return null;
		}

		public virtual string GetUniqueFilePath (string dir)
		{
			return Path.Combine (dir, GetUniqueFileName (dir));
		}

		public virtual string GetUniqueFileName (string dir)
		{
			const int MAX_RETRIES = 2000;
			var fName = GenerateRandomFileName (GeneratedFileSuffix);
			var path = Path.Combine (dir, fName);
			int retries = 0;
			// Each collision draws a new GUID name; after 2000 collisions the method throws rather
			// than loop without end.
			while (FileSys.FileExists(path)) {
				fName = GenerateRandomFileName (GeneratedFileSuffix);
				TraceLog.Info (TAG, "Had RandomFileName collision");
				path = Path.Combine (dir, fName);
				if (++retries >= MAX_RETRIES) {
					throw new InvalidOperationException (string.Format 
						("Unable to generate a unique file name in {0} after {1} attempts. This most likely means there are too many files in the directory.", dir, retries));
				}
			}
			return fName;
		}

		protected virtual string GeneratedFileSuffix {
			get { return ".dat"; }
		}

		protected virtual string GenerateRandomFileName(string suffix)
		{
			// A new GUID in its 36-character form followed by the suffix, such as .dat by default.
			return Guid.NewGuid () + suffix;
		}
	}
}
