/*
 * Exercises tenant selection end to end on a scripted device: the chooser opened from settings,
 * paging, search, picking a tenant, a failed icon fetch, state kept across a restart, the
 * favorites shared tab, and the tenant API called directly. Most tests start a device, optionally
 * with an overridden buildinfo.xml, type commands, then wait for log lines or screen text and read
 * app_prefs.xml under DataDir. One test calls ANApi in process instead of driving the UI.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GaldaLin.TouchApp.Viewer.API;
using Xunit;

namespace Tests
{
	public class TenantTests
	{
		[Fact]
		public void ChooserPagesSearchesAndPicksATenant ()
		{
			using (var d = Device.Started ()) {
				d.Type ("menu menu_settings");
				d.Type ("tap settingsTenant");
				// The first page ends with a Load More row at index 6, and tapping it adds a page
				// and moves Load More to row 11; both screen patterns depend on this layout.
				var screen = d.Screen ("\\[6\\] Load More");
				Assert.Contains ("[1] <bitmap 2x2> | North Campus", d.Screen ("\\[5\\] <bitmap"));
				d.Type ("row listTenants 6");
				d.Screen ("\\[11\\] Load More");
				d.Type ("row listTenants 11");
				// Tapping the second Load More fills row 11 with the last tenant, so no Load More
				// remains, and Staff Annex is not among the listed tenants.
				screen = d.Screen ("Old Town Campus");
				Assert.DoesNotContain ("Load More", screen);
				Assert.DoesNotContain ("Staff Annex", screen);
				// Old Town Campus has the url "not a web address", so choosing it shows a toast
				// and reports an exception with the tenant name and id 111 in place of switching
				// tenant.
				d.Type ("row listTenants 11");
				d.WaitFor ("Toast: Invalid link, please contact support");
				d.WaitFor ("Analytics: UA-1000-1 .*&t=exception &exd=Tenant:Old Town Campus \\(111\\) has invalid url:not a web address &exf=0");

				// A search with no match shows a message naming the term; "staff" puts Staff Annex
				// at row 0, and back restores the unfiltered first page with Campus Home at row 0.
				d.Type ("submit zzz");
				Assert.Contains ("#searchText TextView \"No records found matching zzz\"", d.Screen ("No records"));
				d.Type ("back");
				d.Type ("submit staff");
				d.Screen ("\\[0\\] .*Staff Annex");
				d.Type ("back");
				screen = d.Screen ("\\[6\\] Load More");
				Assert.Contains ("[0] <bnet_icon_launcher> | Campus Home", screen);

				// Choosing North Campus, tenant 101, downloads its splash, registers push tags for
				// both app and tenant, loads its home page and saves 101 as current_tenant.
				d.Type ("row listTenants 1");
				d.WaitFor ("Downloading Splash http://127.0.0.1:18090/www/splash/north.png");
				d.WaitFor ("NotificationHub: registered .* tags \\[app_1,tenant_101\\]");
				d.WaitFor ("PageLoaded: http://127.0.0.1:18090/www/tenants/north.html");
				Assert.Contains ("page \"North Campus\"", d.Screen ("MainActivity"));
				Assert.Contains ("<int name=\"current_tenant\">101</int>", File.ReadAllText (Path.Combine (d.DataDir, "shared_prefs", "app_prefs.xml")));
				d.Type ("back");
				d.WaitFor ("Task is empty");
			}
		}

		[Fact]
		public void ChooserKeepsTheLauncherIconWhenAnIconCannotBeFetched ()
		{
			// The private server's data folder lacks North's icon, and buildinfo.xml points
			// APIv2Url at that server, so the chooser fetches from this altered copy.
			var port = Device.PrivateServer (out var data);
			File.Delete (Path.Combine (data, "www", "icons", "north.png"));
			var build = Device.Asset ("buildinfo.xml", ("APIv2Url", $"http://127.0.0.1:{port}/"));
			using (var d = Device.Started (new System.Collections.Generic.Dictionary<string, string> { ["buildinfo.xml"] = build })) {
				d.Type ("menu menu_settings");
				d.Type ("tap settingsTenant");
				d.WaitFor ("W/TenantDB: No icon for tenant 101");
				// The failed fetch is only logged, and North keeps the launcher icon, while row 2
				// still shows a downloaded bitmap.
				Assert.Contains ("[1] <bnet_icon_launcher> | North Campus", d.Screen ("\\[2\\] <bitmap"));
			}
		}

		[Fact]
		public void CurrentTenantGivesHomeFooterSplashAndShareText ()
		{
			// The data folder outlives the first device, so the second one, built on the same
			// dataDir rather than Started, begins with North already chosen.
			string data;
			using (var d = Device.Started ()) {
				data = d.DataDir;
				d.Type ("menu menu_settings");
				d.Type ("tap settingsTenant");
				d.Screen ("North Campus");
				d.Type ("row listTenants 1");
				d.WaitFor ("PageLoaded: .*north.html");
			}
			using (var d = new Device (dataDir: data)) {
				d.WaitFor ("PageLoaded: http://127.0.0.1:18090/www/tenants/north.html");
				Assert.Contains ("#footer FooterView page \"Tenant footer\" http://127.0.0.1:18090/www/tenants/footer.html", d.Screen ("#footer"));
				var prefs = File.ReadAllText (Path.Combine (data, "shared_prefs", "app_prefs.xml"));
				Assert.Contains ("<string name=\"current_splash_url\">http://127.0.0.1:18090/www/splash/north.png</string>", prefs);
				d.Type ("menu menu_settings");
				d.Type ("tap settingsShare");
				// The share text carries the current tenant's home url.
				d.WaitFor ("START external .*TEXT=Get the Campus app at http://127.0.0.1:18090/www/tenants/north.html }");
				d.WaitFor ("tags \\[app_1,tenant_101\\]");
				d.Type ("tap settingsTenant");
				d.Screen ("North Campus");
				d.Type ("row listTenants 1");
				// Choosing the tenant that is already current registers the same tags again.
				d.WaitFor ("tags \\[app_1,tenant_101\\]");
			}
		}

		[Fact]
		public void SharedAppOpensFromTheFavoritesSharedTab ()
		{
			// Choosing South and then North places both tenants on the favorites shared tab, which
			// fling left brings into view.
			using (var d = Device.Started ()) {
				d.Type ("menu menu_settings");
				d.Type ("tap settingsTenant");
				d.Screen ("South Campus");
				d.Type ("row listTenants 2");
				d.WaitFor ("PageLoaded: .*south.html");
				d.Type ("menu menu_settings");
				d.Type ("tap settingsTenant");
				d.Screen ("North Campus");
				d.Type ("row listTenants 1");
				d.WaitFor ("PageLoaded: .*north.html");
				d.Type ("menu menu_settings");
				d.Type ("tap settingsFavorites");
				d.Type ("fling left");
				var screen = d.Screen ("\\[2\\] North Campus");
				Assert.Contains ("[0] Campus Home | http://127.0.0.1:18090/www/app1/index.html", screen);
				d.Type ("tap ImageOpenFavorite 0");
				// Opening the app row (row 0) registers only the app tag and loads the app's own
				// home page.
				d.WaitFor ("NotificationHub: registered .* tags \\[app_1\\]$");
				d.WaitFor ("PageLoaded: http://127.0.0.1:18090/www/app1/index.html");
				d.Type ("menu menu_settings");
				d.Type ("tap settingsFavorites");
				d.Type ("fling left");
				// Campus Home stays listed once after it has been opened.
				Assert.Single (d.Screen ("\\[2\\] North Campus").Split ('\n'), l => l.Contains ("Campus Home"));
				// Hiding South rebinds its row to North; the row's open button then opens North alone.
				d.Type ("tap ImageEditFavorite 0");
				d.Screen ("^      \\[1\\] North Campus");
				// Marks the output after the hide, so the next wait and the negative check look
				// only at lines printed afterwards.
				var hidden = d.Last;
				d.Type ("tap ImageOpenFavorite 1");
				d.WaitFor ("PageLoaded: http://127.0.0.1:18090/www/tenants/north.html", from: hidden);
				Assert.False (d.Saw ("START .*south.html", hidden));
				d.Type ("menu menu_settings");
				d.Type ("tap settingsFavorites");
				d.Type ("fling left");
				d.Screen ("\\[1\\] North Campus");
				// Selecting the row itself, not its open button, makes North the current tenant
				// again with both tags.
				d.Type ("row appScreenListView 1");
				d.WaitFor ("NotificationHub: registered .* tags \\[app_1,tenant_101\\]");
				d.WaitFor ("PageLoaded: http://127.0.0.1:18090/www/tenants/north.html");
				d.Type ("back");
				d.WaitFor ("Task is empty");
			}
		}

		[Fact]
		public async Task ApiAnswersTenantsAndAppInfo ()
		{
			// InProcess.Init comes before any ANApi call. App 1 has 12 tenants; page index 2 at
			// size 5 is the last of 3 pages and holds only Old Town Campus.
			InProcess.Init ();
			Assert.Equal (12, (await ANApi.FetchTenantsAsync (1)).Count ());
			var last = await ANApi.FetchMoreTenantsAsync (1, 2, 5);
			Assert.Equal (3, last.TotalPage);
			Assert.Equal ("Old Town Campus", last.List.Single ().Name);
			// Search ignores case ("ANNEX" finds Staff Annex), and a term holding "&" returns an
			// empty list.
			Assert.Equal ("Staff Annex", (await ANApi.FetchSearchTenantsAsync (1, "ANNEX")).Single ().Name);
			Assert.Empty (await ANApi.FetchSearchTenantsAsync (1, "a&b"));
			var north = await ANApi.FetchTenantAsync (1, 101);
			Assert.Equal ("http://127.0.0.1:18090/www/tenants/footer.html", north.FooterUrl);
			Assert.Equal ("Campus", (await ANApi.FetchApplicationInfoAsync (1)).Name);
			// For app 2 the application info and the tenant list are both null.
			Assert.Null (await ANApi.FetchApplicationInfoAsync (2));
			Assert.Null (await ANApi.FetchTenantsAsync (2));
		}

		[Fact]
		public void ApiWithoutTokenIsRefused ()
		{
			// With an empty APIv2Token the API logs that url or token is missing, and push history
			// logs an InvalidOperationException.
			var build = Device.Asset ("buildinfo.xml", ("APIv2Token", ""));
			using (var d = Device.Started (new System.Collections.Generic.Dictionary<string, string> { ["buildinfo.xml"] = build })) {
				d.WaitFor ("E/ANApi: No API Url or Token provided");
				d.WaitFor ("E/ANApi: Unexpected InvalidOperationException in Push History");
			}
		}
	}
}
