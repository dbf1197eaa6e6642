/*
 * Exercises the viewer's core classes in this test process, without launching the app. A small
 * AppCoreBase subclass covers loading and saving settings, the disabled rule, and the share-text
 * and footer rules. Further tests cover the retry helper, the favourites database over a temporary
 * SQLite file and the page cache against a private local server. Tests that need the host or
 * server call InProcess.Init first. The tenant choice lives in the shared persistent layer, so the
 * test that sets it resets it afterwards.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GaldaLin.TouchApp.Utils;
using GaldaLin.TouchApp.Viewer;
using GaldaLin.TouchApp.Viewer.Utils;
using Xunit;
using SQLiteConnection = SQLite.Net.SQLiteConnection;

namespace Tests
{
	public class CoreTests
	{
		/// <summary>AppCoreBase over a folder of its own; the bundled settings are given.</summary>
		class Core : AppCoreBase
		{
			/// <summary>
			/// The bundled settings this core starts from; LoadBundleAppInfo hands out StreamCopy
			/// of it rather than the field itself.
			/// </summary>
			readonly AppInfo _bundle;
			public Core (AppInfo bundle) { _bundle = bundle; }
			/// <summary>
			/// Each core instance gets its own new directory under the temp path, named by a fresh
			/// GUID, so settings saved by one core don't show up in another.
			/// </summary>
			public override string DataPath { get; } = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"))).FullName;
			public override string DefaultUserAgent => "test";
			public override IFileSystemAdapter FileSys => DefaultFileSystemAdapter.Instance;
			public override IPushLogDB PushLogDB => null;
			/// <summary>
			/// A public field, so a test can plug in a TenantDB after construction, as the
			/// multi-tenant test does.
			/// </summary>
			public ITenantDB Tenants;
			public override ITenantDB TenantDB => Tenants;
			public override IFavoriteDB FavoriteDB => null;
			public override IAnalytics Analytics => null;
			protected override AppInfo LoadBundleAppInfo () => _bundle.StreamCopy ();
			protected override BuildInfo LoadBuildInfo () => new BuildInfo { APIv2Url = "http://api.test/v2/" };
		}

		[Fact]
		public async Task SavedSettingsTakeOverAndSavesLandInCallOrder ()
		{
			var core = new Core (new AppInfo { WebUrl = "http://bundled.test/", IsActive = true });
			Assert.Equal ("http://bundled.test/", core.CurrentAppInfo.WebUrl);
			var saves = new Task [20];
			for (int i = 0; i < saves.Length; i++)
				saves [i] = core.SaveAppInfo (new AppInfo { WebUrl = "http://saved.test/" + new string ('x', 40 - 2 * i), IsActive = true });
			await Task.WhenAll (saves);
			// Reads back what was saved, so CurrentAppInfo now reflects the saved settings instead
			// of the bundled ones.
			core.ReloadAppInfo ();
			Assert.Equal ("http://saved.test/" + new string ('x', 2), core.CurrentAppInfo.WebUrl);
		}

		[Fact]
		public void DisabledOnlyWhenInactiveAndNotPreview ()
		{
			Assert.True (new Core (new AppInfo { IsActive = false }).IsDisabled);
			Assert.False (new Core (new AppInfo { IsActive = true }).IsDisabled);
			// A Preview build is not disabled even when IsActive is false.
			Assert.False (new Core (new AppInfo { IsActive = false, Build = AppInfo.BuildType.Preview }).IsDisabled);
		}

		[Fact]
		public void FooterUrlsResolveAgainstTheApiAndBlankShareTextIsNull ()
		{
			// Share text made only of spaces counts as none, so ShareContent reports null.
			var core = new Core (new AppInfo { ShareContent = "  " });
			Assert.Equal ("http://api.test/v2/www/footer.html", core.GetFixedFooterUrl ("www/footer.html"));
			Assert.Equal ("http://other.test/f.html", core.GetFixedFooterUrl ("http://other.test/f.html"));
			// A blank footer path gives null rather than the bare API base.
			Assert.Null (core.GetFixedFooterUrl (" "));
			Assert.Null (core.ShareContent);
		}

		[Fact]
		public void MultiTenantShareTextEndsWithTheTenantsLastWordUnlessOneSideHasNone ()
		{
			InProcess.Init ();
			// Its own temporary SQLite file, so the tenant rows inserted here are seen only by
			// this TenantDB.
			var db = new SQLiteConnection (new SQLite.Net.Platform.XamarinAndroid.SQLitePlatformAndroid (), Path.GetTempFileName ());
			var tenants = new TenantDB (db);
			db.Insert (new Tenant { Id = 901, ShareContent = "See b.com" });
			db.Insert (new Tenant { Id = 902 });
			// The tenant's last word replaces the app's last word: "Visit us at a.com" with tenant
			// 901's "See b.com" becomes "Visit us at b.com".
			var core = new Core (new AppInfo { IsMultiTenant = true, ShareContent = "Visit us at a.com" }) { Tenants = tenants };
			try {
				PersistentLayer.Instance.Edit ().PutInt ("current_tenant", 901).Commit ();
				Assert.Equal ("Visit us at b.com", core.ShareContent);
				// With no bundled share text the result is null, even though the tenant has some;
				// tenant 902 has none, so the bundled text is kept as it is.
				Assert.Null (new Core (new AppInfo { IsMultiTenant = true }) { Tenants = tenants }.ShareContent);
				PersistentLayer.Instance.Edit ().PutInt ("current_tenant", 902).Commit ();
				Assert.Equal ("Visit us at a.com", core.ShareContent);
			} finally {
				// Puts the process-wide tenant choice back, so it doesn't carry into later tests.
				PersistentLayer.Instance.Edit ().PutInt ("current_tenant", 0).Commit ();
			}
		}

		[Fact]
		public async Task RetryOnFaultRetriesOnlyWhileAllowed ()
		{
			int calls = 0;
			// Counts its calls and always throws, putting the attempt number in the message so the
			// test can tell which failure surfaced.
			Task<int> Fail () { calls++; throw new IOException ("down " + calls); }
			var e = await Assert.ThrowsAsync<IOException> (() => TaskUtil.RetryOnFault (Fail, maxAttempts: 3, shouldRetry: x => Task.FromResult (true)));
			// With retries allowed, three attempts run and the exception from the third one is
			// rethrown.
			Assert.Equal ("down 3", e.Message);
			calls = 0;
			await Assert.ThrowsAsync<IOException> (() => TaskUtil.RetryOnFault (Fail, maxAttempts: 3, shouldRetry: x => Task.FromResult (false)));
			// When shouldRetry answers false, the first failure is rethrown at once.
			Assert.Equal (1, calls);
			calls = 0;
			// The first call fails (calls = 1) and the second returns 7 (calls = 2), so a success
			// within maxAttempts ends the retries with its value.
			Assert.Equal (7, await TaskUtil.RetryOnFault (() => ++calls < 2 ? Fail () : Task.FromResult (7), maxAttempts: 3, shouldRetry: x => Task.FromResult (true)));
		}

		[Fact]
		public void FavoritesFilterByKindAppAndTenantOnlyWhenGiven ()
		{
			var db = new FavoriteDB (new SQLiteConnection (new SQLite.Net.Platform.XamarinAndroid.SQLitePlatformAndroid (), Path.GetTempFileName ()));
			Assert.True (db.AddFavorite (new Favorite { Name = "a", Url = "u1", AppId = 1, TenantId = 5 }));
			db.AddFavorite (new Favorite { Name = "b", Url = "u2", AppId = 1, TenantId = 6 });
			db.AddFavorite (new Favorite { Name = "c", Url = "u1", AppId = 1, TenantId = 5, IsSharedApp = true });
			db.AddFavorite (new Favorite { Name = "d", Url = "u3", AppId = 2 });
			// With no tenant given, the non-shared favourites of app 1 match (a and b). Shared
			// ones appear only when asked for, and app 2's d is excluded.
			Assert.Equal (new [] { "a", "b" }, Names (db.GetFavorites (false, null, 1)));
			Assert.Equal (new [] { "b" }, Names (db.GetFavorites (false, 6, 1)));
			Assert.Equal (new [] { "c" }, Names (db.GetFavorites (true, null, 1)));
			// Url u1 is stored twice; the shared flag picks entry c over a.
			Assert.Equal ("c", db.FindFavoriteByUrl ("u1", true).Name);
			// u3 exists only as a non-shared favourite, so the shared lookup finds nothing.
			Assert.False (db.IsExists ("u3", true));
			var fav = db.FindFavoriteByUrl ("u2");
			Assert.Equal (6, db.GetTenantId (fav.Id));
			Assert.True (db.DeleteFavorite (fav));
			// Once the row is deleted, updating it reports false.
			Assert.False (db.UpdateFavorite (fav));
		}

		/// <summary>
		/// Sorts the names so the assertions don't depend on the order the database returns rows
		/// in.
		/// </summary>
		static string [] Names (System.Collections.Generic.IEnumerable<Favorite> f) => System.Linq.Enumerable.ToArray (System.Linq.Enumerable.OrderBy (System.Linq.Enumerable.Select (f, x => x.Name), n => n));
	}
}

namespace Tests
{
	public class CacheTests
	{
		[Fact]
		public async Task CacheKeepsPagesAndDropsThemWhenTheServerSaysTheyAreGone ()
		{
			InProcess.Init ();
			// A server of its own over copied data, because this test deletes a page file there.
			var port = Device.PrivateServer (out var data);
			var page = new Uri ($"http://127.0.0.1:{port}/www/app1/page2.html");
			await new CacheEntryRequest (page, false).DoRequestAsync ();
			var entry = Cache.Instance.Get (page);
			Assert.Equal ("text/html", entry.ContentType);
			Assert.Contains ("<title>Campus Events</title>", System.Text.Encoding.UTF8.GetString (entry.Body));
			File.Delete (Path.Combine (data, "www", "app1", "page2.html"));
			// After the file is removed, the request made with true drops the cached entry, so Get
			// returns null.
			await new CacheEntryRequest (page, true).DoRequestAsync ();
			Assert.Null (Cache.Instance.Get (page));
		}
	}
}
