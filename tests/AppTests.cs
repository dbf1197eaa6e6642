/*
 * Drives the launched app through typed lines and checks its printed output. Starring a page saves
 * it as a favourite, and the icon shows whether the current page is saved. Analytics lines reach
 * the bundled tracker, but the Clinic settings, which turn tracking off, produce none.
 */
using Xunit;

namespace Tests
{
	/// <summary>The app's own settings at work: favourites from the main screen's star, analytics.</summary>
	public class AppTests
	{
		[Fact]
		public void StarSavesThePageAsFavoriteAndThenOpensIt ()
		{
			using (var d = Device.Started ()) {
				d.Type ("menu save_favorites");
				d.WaitFor ("Toast: Campus Home added to favorites.");
				Assert.Contains ("save_favorites<ic_favorites_yes>", d.Screen ());
				d.Type ("link TouchWebView Events");
				d.WaitFor ("PageLoaded: .*page2.html");
				Assert.Contains ("save_favorites<ic_favorites_no>", d.Screen ());
				d.Type ("back");
				d.WaitFor ("PageLoaded: .*index.html");
				// On a page that is already saved, the same menu item opens the saved entry's
				// details, which show the name stored earlier.
				d.Type ("menu save_favorites");
				Assert.Contains ("#favoriteName EditText \"Campus Home\"", d.Screen ("FavoriteDetailsActivity"));
			}
		}

		[Fact]
		public void AnalyticsGoToTheAppsTrackerOnly ()
		{
			using (var d = Device.Started ()) {
				d.WaitFor ("Analytics: UA-1000-1 &cd=Main &t=screenview");
				d.WaitFor ("Analytics: UA-1000-1 .*&ea=Page Load &el=http://127.0.0.1:18090/www/app1/index.html");
			}
			using (var d = Device.Started (Device.Clinic ())) {
				d.WaitFor ("No TrackerId Set for Analytics");
				d.Type ("menu menu_settings");
				d.Screen ("SettingsActivity");
				Assert.False (d.Saw ("Analytics:"));
			}
		}
	}
}
