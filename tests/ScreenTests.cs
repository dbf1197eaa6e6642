/*
 * Walks the launched app's screens through typed lines and reads each screen print. It covers the
 * settings list and the screens its entries open, and the start-up tour with its slide indicators
 * and remembered completion. It also covers the favourites list and details screen: opening,
 * editing, renaming and deleting. Several tests start a second run, either with the Clinic
 * settings or on the same data folder, to check what differs between apps or survives a restart.
 */
using Xunit;

namespace Tests
{
	public class ScreenTests
	{
		[Fact]
		public void SettingsEntriesOpenTheirScreensAndReloadRefreshesMain ()
		{
			using (var d = Device.Started ()) {
				d.Type ("menu menu_settings");
				var screen = d.Screen ("SettingsActivity");
				Assert.Contains ("#settingsTenant Button \"Choose Campus\"", screen);
				Assert.Contains ("#settingsTour Button \"Tour\"", screen);
				d.Type ("tap settingsShare");
				// The share entry sends the bundled share text out as a plain-text intent.
				d.WaitFor ("START external .*android.intent.extra.TEXT=Get the Campus app at http://127.0.0.1:18090/www/app1/ }");
				d.Type ("tap settingsMessages");
				d.Screen ("PushLogListActivity");
				d.Type ("up");
				d.Screen ("SettingsActivity");
				d.Type ("tap settingsTenant");
				d.Screen ("ChooseTenantActivity");
				d.Type ("up");
				d.Screen ("SettingsActivity");
				d.Type ("tap settingsTour");
				d.Screen ("SingleTour");
				d.Type ("back");
				d.Type ("tap settingsFavorites");
				d.Screen ("FavoritesActivity");
				d.Type ("up");
				d.Type ("tap settingsReload");
				// Reload closes settings first. Loading Footer is then searched for only from that
				// FINISH line on (d.Last), so the footer load from start-up can't match.
				d.WaitFor ("FINISH SettingsActivity");
				d.WaitFor ("Loading Footer", from: d.Last);
				d.WaitFor ("PageLoaded: .*index.html");
			}
			using (var d = Device.Started (Device.Clinic ())) {
				d.Type ("menu menu_settings");
				// The single-tenant Clinic app has no tenant entry in settings.
				Assert.DoesNotContain ("settingsTenant", d.Screen ("SettingsActivity"));
			}
		}

		[Fact]
		public void TourFlingsThroughSlidesAndDoneIsRemembered ()
		{
			string data;
			// ShowTourOnStart opens the tour at start. The Device is built directly instead of
			// with Started, which would wait for the main page first.
			using (var d = new Device (Device.Clinic (("ShowTourOnStart", "true")))) {
				data = d.DataDir;
				var first = d.Screen ("SingleTour");
				Assert.Contains ("#appName TextView \"Welcome to TouchApp\"", first);
				Assert.Contains ("#indicator0 ImageButton <dot_active>", first);
				d.Type ("fling left");
				// fling left moves one slide on: indicator 1 becomes active and the welcome text
				// is gone.
				var screen = d.Screen ("<slide1>");
				Assert.Contains ("#indicator1 ImageButton <dot_active>", screen);
				Assert.DoesNotContain ("Welcome", screen);
				d.Type ("fling right");
				d.Screen ("indicator0 ImageButton <dot_active>");
				d.Type ("tap btnTour");
				d.Screen ("== MainActivity");
			}
			// Same data folder as the first run: the finished tour is remembered, so it isn't
			// shown again despite ShowTourOnStart.
			using (var d = new Device (Device.Clinic (("ShowTourOnStart", "true")), data)) {
				d.WaitFor ("PageLoaded");
				Assert.False (d.Saw ("SingleTour"));
			}
			// The default app's tour has its own button and at least five slides; four flings from
			// slide 0 reach slide4.
			using (var d = new Device (new System.Collections.Generic.Dictionary<string, string> { ["appinfo.xml"] = Device.Asset ("appinfo.xml", ("ShowTourOnStart", "true")) })) {
				Assert.Contains ("#chtntchngBttn ImageButton", d.Screen ("SingleTour"));
				for (int i = 0; i < 4; i++) d.Type ("fling left");
				d.Screen ("<slide4>");
			}
		}

		[Fact]
		public void FavoritesScreenListsOpensEditsAndDeletes ()
		{
			using (var d = Device.Started ()) {
				d.Type ("menu save_favorites");
				d.WaitFor ("added to favorites");
				d.Type ("link TouchWebView Events");
				d.WaitFor ("PageLoaded: .*page2.html");
				d.Type ("menu save_favorites");
				d.WaitFor ("Campus Events added to favorites");
				d.Type ("menu menu_settings");
				d.Type ("tap settingsFavorites");
				d.Screen ("\\[1\\] Campus Events");
				d.Type ("row appScreenListView 0");
				// Opening row 0 starts MainActivity with FavId=1, the first favourite saved, which
				// loads index.html.
				d.WaitFor ("START .*MainActivity FavId=1");
				d.WaitFor ("PageLoaded: .*index.html");
				d.Type ("menu menu_settings");
				d.Type ("tap settingsFavorites");
				d.Screen ("\\[1\\] Campus Events");
				// context opens the long-press menu on a row; row 1 is Campus Events.
				d.Type ("context appScreenListView 1 Edit");
				d.Screen ("#favoriteName EditText \"Campus Events\"");
				d.Type ("back");
				// Deleting Campus Home, which has no edit button, hands its row to Campus Events with the button back.
				d.Type ("context appScreenListView 0 Edit");
				d.Screen ("#favoriteName EditText \"Campus Home\"");
				d.Type ("tap favoriteDelete");
				// After the delete, Campus Events moves up to row 0, matched at the start of a
				// line with its six-space indent.
				d.Screen ("^      \\[0\\] Campus Events");
				// The edit button on row 0 now opens Campus Events.
				d.Type ("tap ImageEditFavorite 0");
				d.Screen ("#favoriteName EditText \"Campus Events\"");
				d.Type ("back");
				d.Type ("context appScreenListView 0 Delete");
				Assert.DoesNotContain ("Campus Events", d.Screen ("FavoritesActivity"));
				// After a left fling, Campus Home still appears with its address, even though its
				// favourite was deleted.
				d.Type ("fling left");
				d.Screen ("\\[0\\] Campus Home \\| http://127.0.0.1:18090/www/app1/index.html");
			}
		}

		[Fact]
		public void FavoriteDetailsSavesANameRefusesABlankOneAndDeletes ()
		{
			using (var d = Device.Started ()) {
				d.Type ("link TouchWebView Events");
				d.WaitFor ("PageLoaded: .*page2.html");
				d.Type ("menu save_favorites");
				d.WaitFor ("added to favorites");
				d.Type ("menu menu_settings");
				d.Type ("tap settingsFavorites");
				d.Screen ("Campus Events");
				d.Type ("tap ImageEditFavorite");
				d.Screen ("#favoriteUrl EditText \"http://127.0.0.1:18090/www/app1/page2.html\"");
				// The name is set to spaces only; saving then shows the empty-field toast, so a
				// blank name counts as empty.
				d.Type ("type favoriteName  ");
				d.Type ("tap favoriteSave");
				d.WaitFor ("Toast: Name and address can't be empty");
				d.Type ("type favoriteName Big Events");
				d.Type ("tap favoriteSave");
				// A valid name saves and returns to the list showing the new name.
				d.Screen ("\\[0\\] Big Events");
				d.Type ("tap ImageEditFavorite");
				d.Type ("tap favoriteDelete");
				// Deleting the only favourite leaves the empty-list message.
				Assert.Contains ("#txtNoMessage TextView \"No favorites\"", d.Screen ("FavoritesActivity"));
			}
		}
	}
}
