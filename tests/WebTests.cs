/*
 * Drives the app's web view on a scripted device: back through history and refresh, load failures
 * with and without network, certificate errors, offline caching, the settings panel gesture,
 * location prompts, and downloads, uploads, new windows and full screen video. Tests start the
 * default app or the clinic build from Device.Clinic, at times with a WebUrl override, then assert
 * on log lines and screen dumps.
 */
using System.Collections.Generic;
using Xunit;

namespace Tests
{
	public class WebTests
	{
		[Fact]
		public void BrowsingGoesBackThroughHistoryAndRefreshReloadsPageAndFooter ()
		{
			using (var d = Device.Started ()) {
				d.Type ("link TouchWebView Events");
				d.WaitFor ("PageLoaded: .*page2.html");
				d.Type ("link TouchWebView Home");
				d.WaitFor ("PageLoaded: .*index.html");
				// History is index, page2, index, so two backs load page2 and then index.
				d.Type ("back");
				d.WaitFor ("PageLoaded: .*page2.html");
				d.Type ("back");
				d.WaitFor ("PageLoaded: .*index.html");
				d.Type ("menu menu_refresh");
				d.WaitFor ("PageLoaded: .*index.html");
				d.WaitFor ("Loading Footer");
				d.WaitFor ("Loading Footer");
				d.Screen ("#footer FooterView");
				// A footer link opens its page in the main view; back at the root page finishes
				// MainActivity.
				d.Type ("link footer Events");
				d.WaitFor ("PageLoaded: .*page2.html");
				d.Type ("back");
				d.WaitFor ("PageLoaded: .*index.html");
				d.Type ("back");
				d.WaitFor ("FINISH MainActivity");
			}
		}

		[Fact]
		public void FailedPageShowsTheErrorPromptAndTryAgainReloads ()
		{
			using (var d = Device.Started (Device.Clinic ())) {
				// With the network off, a failed link puts the error text and settings layout in
				// place of the web view; once the network is back, Try Again loads the booking
				// page and the error is gone.
				d.Type ("net off");
				d.Type ("link TouchWebView Book");
				var screen = d.Screen ("#ErrorText TextView \"You are offline. Connect to the internet and try again.\"");
				Assert.Contains ("#layoutSettings", screen);
				Assert.DoesNotContain ("#TouchWebView", screen);
				d.Type ("net on");
				d.Type ("tap TryAgainButton");
				screen = d.Screen ("page \"Clinic booking\"");
				Assert.DoesNotContain ("ErrorText", screen);
			}
		}

		[Fact]
		public void SslErrorOnTheFirstPageShowsThePromptLaterAnAlert ()
		{
			// A bad certificate on the first page shows the error text, while one met on a later
			// link shows a dialog, and Open in Browser passes the url to an external VIEW intent.
			using (var d = Device.Started (Device.Clinic (("WebUrl", "https://127.0.0.1:18090/www/app2/index.html")))) {
				d.Screen ("#ErrorText TextView \"This page can't be shown safely: the certificate for 127.0.0.1 is not valid.\"");
			}
			using (var d = Device.Started (Device.Clinic ())) {
				d.Type ("link TouchWebView Secure booking");
				var screen = d.Screen ("dialog \"SSL Error\" \"Page not displayed, invalid certificate for 127.0.0.1\" \\[OK\\|Open in Browser\\]");
				Assert.DoesNotContain ("ErrorText", screen);
				d.Type ("dialog Open in Browser");
				d.WaitFor ("START external \\{ act=android.intent.action.VIEW dat=https://127.0.0.1:18090/www/app2/book.html");
			}
		}

		[Fact]
		public void OfflineServesCachedPagesAndFlagsPagesItNeverSaw ()
		{
			using (var d = Device.Started ()) {
				// Waiting until index.html is cached lets back show it offline; Events was never
				// cached, so it shows the status text, which clears when the network returns.
				d.WaitFor ("Cached http://127.0.0.1:18090/www/app1/index.html");
				d.Type ("net off");
				d.Type ("link TouchWebView Events");
				Assert.Contains ("#TextViewStatus TextView \"A network connection is required for this page.\"", d.Screen ("TextViewStatus"));
				d.Type ("back");
				d.Screen ("page \"Campus Home\"");
				d.Type ("net on");
				Assert.DoesNotContain ("TextViewStatus", d.Screen ("page \"Campus Home\""));
			}
		}

		[Fact]
		public void FlingDownShowsTheSettingsPanelFlingUpOrTimeHidesIt ()
		{
			using (var d = Device.Started ()) {
				d.Type ("fling down");
				Assert.Contains ("#layoutSettings", d.Screen ());
				d.Type ("fling up");
				Assert.DoesNotContain ("#layoutSettings", d.Screen ());
				d.Type ("fling down");
				d.Screen ("#layoutSettings");
				// The pattern matches only a screen with no layoutSettings anywhere, so the panel
				// must hide with no fling before the given limit.
				d.Screen ("^((?!layoutSettings)[\\s\\S])*$", 10);
			}
		}

		[Fact]
		public void LocationPromptAnswersReachThePage ()
		{
			using (var d = Device.Started ()) {
				d.Type ("link TouchWebView Find us");
				Assert.Contains ("#PromptText TextView \"http://127.0.0.1:18090/ wants to use your location.\"", d.Screen ("PromptText"));
				// Once allows without retaining, No denies, and Always retains, so the last
				// refresh gets an answer with no prompt.
				d.Type ("tap OnceButton");
				d.WaitFor ("geolocation http://127.0.0.1:18090/ allow=True retain=False");
				Assert.DoesNotContain ("PromptText", d.Screen ());
				d.Type ("menu menu_refresh");
				d.Screen ("PromptText");
				d.Type ("tap NoButton");
				d.WaitFor ("allow=False retain=False");
				d.Type ("menu menu_refresh");
				d.Screen ("PromptText");
				d.Type ("tap AlwaysButton");
				d.WaitFor ("allow=True retain=True");
				d.Type ("menu menu_refresh");
				d.WaitFor ("allow=True retain=True");
				Assert.DoesNotContain ("PromptText", d.Screen ());
			}
		}

		[Fact]
		public void DownloadUploadNewWindowAndVideoGoThroughTheApp ()
		{
			using (var d = Device.Started (Device.Clinic ())) {
				// A download shows a toast and then completes; upload asks for images, a chosen
				// uri reaches the page, and choosing nothing gives none.
				d.Type ("link TouchWebView Annual report");
				d.WaitFor ("Toast: Download started");
				d.WaitFor ("Download complete .*report.pdf");
				d.Type ("link TouchWebView upload");
				d.WaitFor ("START external .*GET_CONTENT typ=image/\\*");
				d.Type ("choose content://media/photo1.jpg");
				d.WaitFor ("file chooser result: content://media/photo1.jpg");
				d.Type ("link TouchWebView upload");
				d.Type ("choose");
				d.WaitFor ("file chooser result: none");
				d.Type ("link TouchWebView Book in a new window");
				d.WaitFor ("START external \\{ act=android.intent.action.VIEW dat=http://127.0.0.1:18090/www/app2/book.html");
				d.Type ("link TouchWebView intro");
				// The video view replaces the html view until back closes it.
				var screen = d.Screen ("#videoView");
				Assert.DoesNotContain ("#htmlView", screen);
				d.Type ("back");
				d.WaitFor ("video view closed");
				Assert.Contains ("page \"Clinic\"", d.Screen ("#htmlView"));
			}
		}
	}
}
