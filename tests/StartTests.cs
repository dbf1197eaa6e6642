/*
 * Follows a plain start: the launcher screen, push registration with the app's tag and the unread
 * count, then MainActivity loading the home page and footer, with the splash frame gone.
 */
using Xunit;

namespace Tests
{
	public class StartTests
	{
		[Fact]
		public void StartShowsSplashRegistersAndLoadsHomeAndFooter ()
		{
			using (var d = new Device ()) {
				d.WaitFor ("START .*LauncherActivity");
				d.WaitFor ("NotificationHub: registered .* tags \\[app_1\\]");
				d.WaitFor ("LauncherActivity: 0 Unread push messages");
				d.WaitFor ("START .*MainActivity");
				d.WaitFor ("PageLoaded: http://127.0.0.1:18090/www/app1/index.html");
				d.WaitFor ("script: showCounter\\('3'\\)");
				var screen = d.Screen ("#footer FooterView");
				Assert.Contains ("#TouchWebView WebView page \"Campus Home\"", screen);
				Assert.DoesNotContain ("splashFrame", screen);
			}
		}
	}
}
