/*
 * Checks push messages both in the launched app and through the API in this process. Incoming
 * pushes raise notifications, update the badge and open their link either inside the app or
 * outside it. The message list puts unread entries first and leads to details that can be shared,
 * deleted and followed. The API and PushLogDB return the logs the local server holds for the app
 * and its tenants.
 */
using System.Linq;
using System.Threading.Tasks;
using GaldaLin.TouchApp.Viewer;
using GaldaLin.TouchApp.Viewer.API;
using Xunit;

namespace Tests
{
	public class PushTests
	{
		[Fact]
		public void PushMessageNotifiesSetsBadgeAndOpensItsLink ()
		{
			using (var d = Device.Started ()) {
				// The same push is sent twice, and the screen print then lists only notification
				// 0, so the repeat doesn't add a second entry.
				for (int i = 0; i < 2; i++) {
					d.Type ("push title=Campus \"message=Library open late\" url=http://127.0.0.1:18090/www/app1/page2.html");
					d.WaitFor ("NotificationManager: notify .* title=\"Campus\" text=\"Library open late\"");
				}
				Assert.DoesNotContain ("notification 1", d.Screen ("notification 0"));
				d.WaitFor ("ShortcutBadger: badge 3");
				d.Type ("notification 0");
				d.WaitFor ("PageLoaded: http://127.0.0.1:18090/www/app1/page2.html");
				// With exturl=true, opening the notification hands the address to an outside
				// viewer (START external) instead of the app's web view.
				d.Type ("push message=Outside url=http://127.0.0.1:18090/www/app2/index.html exturl=true");
				d.WaitFor ("notify .* text=\"Outside\"");
				d.Type ("notification 0");
				d.WaitFor ("START external \\{ act=android.intent.action.VIEW dat=http://127.0.0.1:18090/www/app2/index.html");
			}
		}

		[Fact]
		public void MessageListShowsRecentMessagesUnreadFirstAndOpensDetails ()
		{
			using (var d = Device.Started ()) {
				// At start the main page's counter shows 3 unread messages.
				d.WaitFor ("script: showCounter\\('3'\\)");
				d.Type ("menu menu_settings");
				d.Type ("tap settingsMessages");
				var list = d.Screen ("\\[2\\] .*Lecture video");
				Assert.Contains ("#toolbar Toolbar toolbar \"NEWS\" (up)", list);
				// Row 0 is the unread welcome message, drawn with UnreadCellBackground; Old news
				// is left out of the list.
				Assert.Contains ("[0] <UnreadCellBackground> | Welcome | Welcome to the Campus app, glad to have you here. | ", list);
				Assert.DoesNotContain ("Old news", list);
				d.Type ("row listView 1");
				var details = d.Screen ("#imgThumb ImageView <bitmap 972x486>");
				Assert.Contains ("#lblTitle TextView \"Photo of the week\"", details);
				d.Type ("back");
				// Opening a message marks it read: back in the list, row 1 has the plain
				// CellBackground.
				d.Screen ("\\[1\\] <CellBackground> \\| Photo of the week");
				d.Type ("up");
				d.Type ("up");
				// Reading one message lowers the main page's counter from 3 to 2.
				d.WaitFor ("script: showCounter\\('2'\\)");
			}
			// The Clinic settings point at another app, whose list holds that app's own messages.
			using (var d = Device.Started (Device.Clinic ())) {
				d.Type ("menu menu_settings");
				d.Type ("tap settingsMessages");
				d.Screen ("Clinic hours");
			}
		}

		[Fact]
		public void DetailsShareDeleteAndOpenTheLink ()
		{
			using (var d = Device.Started ()) {
				d.Type ("menu menu_settings");
				d.Type ("tap settingsMessages");
				d.Screen ("Lecture video");
				d.Type ("row listView 0");
				d.Screen ("#btnUrl Button \"http://127.0.0.1:18090/www/app1/page2.html\"");
				d.Type ("menu to_share");
				// Share text is the title, a dash and the message cut short with an ellipsis.
				d.WaitFor ("START external .*TEXT=Welcome - Welcome to the Campu\\.\\.\\.");
				d.Type ("menu delete");
				d.Screen ("dialog .*delete the message");
				// Answering No keeps the message; only the second delete, confirmed with Yes,
				// removes it.
				d.Type ("dialog No");
				d.Type ("menu delete");
				d.Type ("dialog Yes");
				Assert.DoesNotContain ("Welcome", d.Screen ("PushLogListActivity"));
				d.Type ("row listView 1");
				d.Screen ("youtube");
				d.Type ("tap btnUrl");
				d.WaitFor ("START external \\{ act=android.intent.action.VIEW dat=https://www.youtube.com/watch\\?v=dQw4w9WgXcQ");
				d.Type ("back");
				d.Type ("row listView 0");
				d.Screen ("photo.png");
				d.Type ("tap btnUrl");
				// A link to a file on the app's own server opens in the app's web view, not
				// outside.
				d.WaitFor ("PageLoaded: http://127.0.0.1:18090/www/files/photo.png");
			}
		}

		[Fact]
		public async Task ApiAnswersPushLogsForTheAppAndItsTenants ()
		{
			InProcess.Init ();
			// App 1 with tenant 101 returns both the app's and the tenant's logs, ids 1 to 5;
			// without the tenant list only 4 come back.
			var logs = (await ANApi.FetchPushHistoryAsync (1, new [] { 101 })).ToList ();
			Assert.Equal (new [] { 1, 2, 3, 4, 5 }, logs.Select (l => l.Id).OrderBy (i => i));
			// Data comes back as raw JSON text, and a log with no extra data gives {}.
			Assert.Equal ("{\"IsExternal\":true}", logs.Single (l => l.Id == 5).Data);
			Assert.Equal ("{}", logs.Single (l => l.Id == 2).Data);
			Assert.Equal (4, (await ANApi.FetchPushHistoryAsync (1)).Count ());
			var log = await ANApi.FetchPushLogAsync (1, 6);
			Assert.Equal ("South canteen menu", log.Message);
			// A second refresh is started while the first may still be running, and awaiting it
			// must also leave the first one completed.
			var running = AppCore.PushLogDB.RefreshDataAsync (30);
			await AppCore.PushLogDB.RefreshDataAsync (30);
			Assert.True (running.IsCompleted);
			// PushLogDB counts 3 new logs after the refresh.
			Assert.Equal (3, AppCore.PushLogDB.GetNewLogCount ());
		}
	}
}
