/*
 * Provides the Android implementation of the shared app core and a static facade over it.
 * DroidCore creates each SQLite store on first access as a file under the private data directory,
 * and reads app and build info from bundled asset XML files. The default user agent comes from the
 * WebView settings API on newer Android, or otherwise from a throwaway WebView created on the main
 * thread. AppCore creates one DroidCore when the type is initialized and forwards every member to
 * it.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using GaldaLin.TouchApp.Viewer.Utils;
using SQLite.Net;
using SQLite.Net.Platform.XamarinAndroid;

namespace GaldaLin.TouchApp.Viewer
{
   class DroidCore : AppCoreBase
   {
      const string TAG = "DroidCore";
      string _dataPath;
      string _defaultUserAgent;
      PushLogDB _pushDB;
      TenantDB _tenantDB;
      FavoriteDB _favoriteDB;

      /// <summary>
      /// One platform object is shared by all three SQLite connections.
      /// </summary>
      SQLitePlatformAndroid _sqlPlatform = new SQLitePlatformAndroid();

      public override IAnalytics Analytics { get; } = new Android.DroidAnalytics();

      public override string DataPath
      {
         get
         {
            if (_dataPath == null)
            {
               // Resolved once; GetDir creates the private data directory if it is missing, and
               // the three database files sit inside it.
               _dataPath = Application.Context.GetDir("data", FileCreationMode.Private).AbsolutePath;
            }
            return _dataPath;
         }
      }

      public override IFileSystemAdapter FileSys { get { return DefaultFileSystemAdapter.Instance; } }
      public override IPushLogDB PushLogDB
      {
         get
         {
            if (_pushDB == null)
            {
               string path = System.IO.Path.Combine(DataPath, "PushLog.db");
               // Each store keeps the one connection opened on first use and hands it back to
               // later calls.
               _pushDB = new PushLogDB(new SQLiteConnection(_sqlPlatform, path));
            }

            return _pushDB;
         }
      }

      public override ITenantDB TenantDB
      {
         get
         {
            if (_tenantDB == null)
            {
               string path = System.IO.Path.Combine(DataPath, "tenants.db");
               _tenantDB = new TenantDB(new SQLiteConnection(_sqlPlatform, path));
            }

            return _tenantDB;
         }
      }

      public override IFavoriteDB FavoriteDB
      {
         get
         {

            if (_favoriteDB == null)
            {
               string path = System.IO.Path.Combine(DataPath, "favorites.db");
               _favoriteDB = new FavoriteDB(new SQLiteConnection(_sqlPlatform, path));
            }

            return _favoriteDB;

         }
      }

      /// <summary>
      /// Guards the WebView path so that concurrent callers on older Android build only one
      /// WebView.
      /// </summary>
      object _uaLock = new object();

      protected override AppInfo LoadBundleAppInfo()
      {
         Context context = Application.Context;
         using (var s = context.Assets.Open("appinfo.xml"))
         {
            // The asset stream is disposed after parsing, so FromStream must read all it needs
            // before returning.
            return AppInfo.FromStream(s);
         }
      }

      protected override BuildInfo LoadBuildInfo()
      {
         Context context = Application.Context;
         using (var s = context.Assets.Open("buildinfo.xml"))
         {
            return BuildInfo.FromStream(s);
         }
      }

      public override string DefaultUserAgent
      {
         get
         {
            if (_defaultUserAgent == null)
            {
               // API 17 and up read the user agent directly; below that, the only source here is a
               // real WebView.
               if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
               {
                  _defaultUserAgent = global::Android.Webkit.WebSettings.GetDefaultUserAgent(global::Android.App.Application.Context);
               }
               else
               {
                  lock (_uaLock)
                  {
                     // Rechecked inside the lock: a caller that waited while another thread filled
                     // the value returns it instead of building a second WebView.
                     if (_defaultUserAgent != null)
                     {
                        return _defaultUserAgent;
                     }
                     SetDefaultUserAgent();
                  }
               }
            }
            return _defaultUserAgent;
         }
      }

      void SetDefaultUserAgent()
      {
         // Init WebView from UI thread because WebView uses a Handler.
         if (Looper.MyLooper() == Looper.MainLooper)
         {
            // On the main thread no event is needed, since the work runs synchronously.
            MakeWebviewAndGetDefaultUA(null);
         }
         else
         {
            var h = new global::Android.OS.Handler(Looper.MainLooper);
            using (var mre = new System.Threading.ManualResetEventSlim())
            {
               h.Post(() => MakeWebviewAndGetDefaultUA(mre));
               // Blocks the caller until the posted work has set the event, so the field is filled
               // by the time SetDefaultUserAgent returns.
               mre.Wait();
            }
         }
      }

      void MakeWebviewAndGetDefaultUA(System.Threading.ManualResetEventSlim mre)
      {
         var webView = new global::Android.Webkit.WebView(global::Android.App.Application.Context);
         _defaultUserAgent = webView.Settings.UserAgentString;
         // The WebView exists only to read its settings and is destroyed right away.
         webView.Destroy();
         webView.Dispose();
         webView = null;
         if (mre != null)
         {
            // The event is set last, after the field is written, so the waiting thread sees the
            // value.
            mre.Set();
         }
      }
   }

   static class AppCore
   {
      /// <summary>
      /// The single core instance, built when AppCore is first used; all members below delegate to
      /// it.
      /// </summary>
      public static IAppCoreInstance Instance { get; } = new DroidCore();

      #region Static Pass through methods and properties
      public static bool IsPreviewApp
      {
         get { return Instance.IsPreviewApp; }
      }

      public static bool IsMulti
      {
         get { return Instance.IsMulti; }
      }

      public static bool IsDisabled
      {
         get { return Instance.IsDisabled; }
      }

      public static string ShareContent
      {
         get { return Instance.ShareContent; }
      }

      public static string DataPath
      {
         get { return Instance.DataPath; }
      }

      public static IFileSystemAdapter FileSys
      {
         get { return Instance.FileSys; }
      }

      public static IPushLogDB PushLogDB
      {
         get { return Instance.PushLogDB; }
      }

      public static IFavoriteDB FavoriteDB
      {
         get { return Instance.FavoriteDB; }
      }

      public static ITenantDB TenantDB
      {
         get { return Instance.TenantDB; }
      }

      public static IAnalytics Analytics
      {
         get { return Instance.Analytics; }
      }

      public static BuildInfo BuildInfoData
      {
         get { return Instance.BuildInfoData; }
      }

      public static AppInfo BundleAppInfo
      {
         get { return Instance.BundleAppInfo; }
      }

      public static AppInfo CurrentAppInfo
      {
         get { return Instance.CurrentAppInfo; }
      }

      public static string DefaultUserAgent {
         get { return Instance.DefaultUserAgent; }
      }

      public static Task SaveAppInfo(AppInfo info)
      {
         return Instance.SaveAppInfo(info);
      }

      public static void ReloadAppInfo() {
         Instance.ReloadAppInfo();
      }

      public static string GetUniqueFilePath(string dir)
      {
         return Instance.GetUniqueFilePath(dir);
      }

      public static string GetUniqueFileName(string dir)
      {
         return Instance.GetUniqueFileName(dir);
      }

      #endregion
   }
}
