/*
 * Checks how the app takes its settings from the web service. The hourly update merges changed
 * values but keeps the start URL when the service sends an invalid one. A deactivated app shows a
 * disabled page until the service marks it active again. A preview build loads an app chosen by
 * e-mail and id, and AppInfoCache answers these lookups in this process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GaldaLin.TouchApp.Viewer;
using Xunit;

namespace Tests
{
	public class ServiceTests
	{
		[Fact]
		public void HourlyUpdateMergesTheServiceValuesButNoInvalidStartUrl ()
		{
			// App 4 with an old messages name; the service's values for this app rename the
			// messages entry and carry an invalid WebUrl.
			var assets = new Dictionary<string, string> { ["appinfo.xml"] = Device.Asset ("appinfo.xml", ("AppId", "4"), ("MemberId", "400"), ("MessagesAlias", "Old name")) };
			string data;
			using (var d = Device.Started (assets)) {
				data = d.DataDir;
				d.WaitFor ("Updating AppInfo");
				d.WaitFor ("WebUrl 'not a web address' is invalid, not updating starting url");
				d.Type ("menu menu_settings");
				Assert.Contains ("#settingsMessages Button \"Bulletins\"", d.Screen ("SettingsActivity"));
			}
			// Second run on the same data folder: no update runs this time, and the start page is
			// still the bundled one.
			using (var d = new Device (assets, data)) {
				d.WaitFor ("PageLoaded: http://127.0.0.1:18090/www/app1/index.html");
				Assert.False (d.Saw ("Updating AppInfo"));
			}
		}

		[Fact]
		public void DeactivatedAppShowsTheDisabledPageUntilActiveAgain ()
		{
			// A private server, because the test edits its apps.xml.
			var port = Device.PrivateServer (out var serverData);
			var assets = new Dictionary<string, string> {
				["appinfo.xml"] = Device.Asset ("appinfo.xml", ("AppId", "3"), ("MemberId", "300")),
				["buildinfo.xml"] = Device.Asset ("buildinfo.xml", ("APIv2Url", $"http://127.0.0.1:{port}/"), ("WebServiceAddress", $"http://127.0.0.1:{port}/Data.asmx")),
			};
			string data;
			using (var d = new Device (assets)) {
				data = d.DataDir;
				d.WaitFor ("START .*DisabledAppActivity");
				Assert.Contains ("#disabledView WebView page \"Campus is closed\"", d.Screen ("Campus is closed"));
			}
			var apps = Path.Combine (serverData, "apps.xml");
			// Flips app 3's IsActive in the server's copy; the match relies on the file's exact
			// newlines and tabs.
			File.WriteAllText (apps, File.ReadAllText (apps).Replace ("<AppId>3</AppId>\n\t\t\t<MemberId>300</MemberId>\n\t\t\t<IsActive>false", "<AppId>3</AppId>\n\t\t\t<MemberId>300</MemberId>\n\t\t\t<IsActive>true"));
			using (var d = new Device (assets, data)) {
				// The disabled screen comes first from the saved settings; the update then finds
				// the app active and MainActivity starts.
				d.WaitFor ("START .*DisabledAppActivity");
				d.WaitFor ("Updating AppInfo");
				d.WaitFor ("START .*MainActivity");
				Assert.Contains ("== MainActivity", d.Screen ("page \"Clinic\""));
			}
		}

		[Fact]
		public void PreviewBuildLoadsTheAppNamedByEmailAndId ()
		{
			using (var d = new Device (new Dictionary<string, string> { ["appinfo.xml"] = Device.Asset ("appinfo.xml", ("Build", "Preview")) })) {
				d.WaitFor ("START .*ChoosePreviewActivity");
				d.Type ("tap previewLoad");
				d.Screen ("#previewMessage TextView \"Enter your e-mail and the app id.\"");
				d.Type ("type previewEmail owner@campus.test");
				d.Type ("type previewAppId 9");
				d.Type ("tap previewLoad");
				// An unknown app id for that e-mail leaves an error on the screen instead of
				// loading an app.
				d.Screen ("No app 9 found for owner@campus.test.");
				d.Type ("type previewEmail team@clinic.test");
				d.Type ("type previewAppId 2");
				d.Type ("tap previewLoad");
				d.WaitFor ("PageLoaded: http://127.0.0.1:18090/www/app2/index.html");
			}
		}

		[Fact]
		public async Task ServiceAnswersByEmailAndAppId ()
		{
			InProcess.Init ();
			// The e-mail is matched regardless of case.
			Assert.Equal ("http://127.0.0.1:18090/www/app1/index.html", (await AppInfoCache.GetAppInfoAsync ("Owner@Campus.test", "1")).WebUrl);
			Assert.Null (await AppInfoCache.GetAppInfoAsync ("team@clinic.test", "1"));
			Assert.Null (await AppInfoCache.GetAppInfoAsync ("old@shop.test", "3"));
			// A blank e-mail throws at call time, before any task is returned.
			Assert.IsType<ArgumentNullException> (Record.Exception (() => (object)AppInfoCache.GetAppInfoAsync (" ", "1")));
			Assert.Equal ("Clinic", (await AppInfoCache.GetAppViewAsync ("team@clinic.test", "2")).Name);
			Assert.Null (await AppInfoCache.GetAppViewAsync ("nobody@clinic.test", "2"));
			var cancelled = AppInfoCache.GetAppViewAsync ("team@clinic.test", "2", new CancellationToken (true));
			// An already-cancelled token gives a cancelled task.
			Assert.True (cancelled.IsCanceled);
		}
	}
}
