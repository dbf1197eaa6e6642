// Stand-in for the Android platform: the device's input. Each typed line is what a user or the system would do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace AndroidHost
{
	public static class Commands
	{
		static int _toastsShown;
		static Activity Top => ActivityManager.Top ?? throw new InvalidOperationException ("No activity");

		static IEnumerable<View> Shown (View v) => v.Visibility != ViewStates.Visible ? Enumerable.Empty<View> () : new [] { v }.Concat (v.Children.SelectMany (Shown));

		static View Find (string idName, int nth = 0)
		{
			var id = Host.ResId ("Id", idName);
			return Shown (Top.ContentView).Where (v => v.Id == id).ElementAtOrDefault (nth)
				?? throw new ArgumentException ("No visible view " + idName);
		}

		/// <summary>Runs one typed line on the UI thread; returns what it prints.</summary>
		public static string Run (string line)
		{
			var words = Regex.Matches (line, "(\\S+?=\"[^\"]*\"|\"[^\"]*\"|\\S+)").Cast<Match> ().Select (m => m.Value.Replace ("\"", "")).ToList ();
			if (words.Count == 0) return null;
			string Rest (int from) => string.Join (" ", words.Skip (from));
			switch (words [0]) {
			case "screen": return Screen ();
			case "tap": Find (words [1], words.Count > 2 ? int.Parse (words [2]) : 0).PerformClick (); break;
			case "type": ((TextView)Find (words [1])).Text = Rest (2); break;
			case "link": if (!((WebView)Find (words [1])).Tap (Rest (2))) throw new ArgumentException ("No link " + Rest (2)); break;
			case "menu": Menu (words [1]); break;
			case "row": ((ListView)Find (words [1])).PerformItemClick (int.Parse (words [2])); break;
			case "context": Context ((ListView)Find (words [1]), int.Parse (words [2]), Rest (3)); break;
			case "submit": Search ().Submit (Rest (1)); break;
			case "back": Back (); break;
			case "up": Top.OnOptionsItemSelected (new MenuItem (Android.Resource.Id.Home, "Up")); break;
			case "fling": Fling (words [1]); break;
			case "net": Host.SetNetwork (words [1] == "on"); break;
			case "dialog": (Host.Dialog ?? throw new InvalidOperationException ("No dialog")).Click (Rest (1)); break;
			case "push":
				var push = new Intent (Gcm.Client.Constants.INTENT_FROM_GCM_MESSAGE);
				foreach (var kv in words.Skip (1).Select (w => w.Split (new [] { '=' }, 2))) push.PutExtra (kv [0], kv [1]);
				ActivityManager.Broadcast (Host.Context, push);
				break;
			case "notification":
				var n = Host.Notifications [int.Parse (words [1])];
				if (n.AutoCancel) Host.Notifications.Remove (n);
				n.ContentIntent.Send ();
				break;
			case "choose":
				var pending = ActivityManager.PendingResult ?? throw new InvalidOperationException ("Nothing asked for a result");
				ActivityManager.PendingResult = null;
				var data = words.Count > 1 ? new Intent { Data = Android.Net.Uri.Parse (words [1]) } : null;
				ActivityManager.DeliverResult (pending.Item1, pending.Item2, data == null ? Result.Canceled : Result.Ok, data);
				break;
			default: throw new ArgumentException ("Unknown command " + words [0]);
			}
			return null;
		}

		static void Menu (string idName)
		{
			var item = (MenuItem)Top.Menu.FindItem (Host.ResId ("Id", idName)) ?? throw new ArgumentException ("No menu item " + idName);
			Top.OnOptionsItemSelected (item);
			if (item.ActionView != null && !item.Expanded) {
				item.Expanded = true;
				item.ExpandListener?.OnMenuItemActionExpand (item);
			}
		}

		static SearchView Search ()
		{
			var item = Top.Menu.Items.FirstOrDefault (i => i.ActionView is SearchView) ?? throw new InvalidOperationException ("No search");
			if (!item.Expanded) Menu (Host.ResName ("Id", item.ItemId));
			return (SearchView)item.ActionView;
		}

		static void Back ()
		{
			var expanded = Top.Menu.Items.FirstOrDefault (i => i.Expanded);
			// Back with a dialog open only clears the recorded dialog here, whatever the dialog's
			// settings, and runs no cancel or dismiss listener; on Android, back cancels a
			// cancelable dialog and runs its listeners, and it leaves a non-cancelable dialog
			// showing.
			if (Host.Dialog != null) Host.Dialog = null;
			else if (expanded != null) {
				expanded.Expanded = false;
				expanded.ExpandListener?.OnMenuItemActionCollapse (expanded);
			} else Top.OnBackPressed ();
		}

		static void Context (ListView list, int position, string title)
		{
			var owner = (IContextMenuOwner)list.ContextMenuOwner ?? throw new InvalidOperationException ("No context menu");
			var menu = new Menu ();
			owner.OnCreateContextMenu (menu, list, new AdapterView.AdapterContextMenuInfo (list.RowAt (position), position, list.Adapter.GetItemId (position)));
			owner.OnContextItemSelected (menu.Items.First (i => i.TitleFormatted == title));
		}

		/// <summary>A fast swipe, 1400 px in 100 ms; down starts near the top of the screen.</summary>
		static void Fling (string direction)
		{
			var pager = Shown (Top.ContentView).OfType<ViewPager> ().FirstOrDefault ();
			if (pager != null && (direction == "left" || direction == "right")) {
				pager.CurrentItem += direction == "left" ? 1 : -1;
				return;
			}
			float x0 = 540, y0 = 960, x1 = 540, y1 = 960;
			switch (direction) {
			case "down": y0 = 150; y1 = 1550; break;
			case "up": y0 = 1550; y1 = 150; break;
			case "left": x0 = 1000; x1 = 100; break;
			default: x0 = 100; x1 = 1000; break;
			}
			var target = Shown (Top.ContentView).FirstOrDefault (v => v.TouchListener != null);
			foreach (var e in new [] {
				new MotionEvent (MotionEventActions.Down, x0, y0, 0),
				new MotionEvent (MotionEventActions.Move, (x0 + x1) / 2, (y0 + y1) / 2, 50),
				new MotionEvent (MotionEventActions.Up, x1, y1, 100) }) {
				if (target == null || !target.TouchListener.OnTouch (target, e)) Top.OnTouchEvent (e);
			}
		}

		/// <summary>The current activity and what it shows: visible views with id and text, list rows, menu, dialog, new toasts and notifications.</summary>
		static string Screen ()
		{
			var sb = new StringBuilder ();
			var top = ActivityManager.Top;
			sb.AppendLine ("== " + (top?.GetType ().Name ?? "(no activity)"));
			if (top?.ContentView != null) Describe (top.ContentView, sb, "  ");
			if (top != null && top.Menu.Items.Count > 0)
				sb.AppendLine ("  menu: " + string.Join (" ", top.Menu.Items.Select (i => Host.ResName ("Id", i.ItemId) + (i.Icon != 0 ? "<" + Host.ResName ("Drawable", i.Icon) + ">" : "") + (i.Expanded ? "(open)" : ""))));
			if (Host.Dialog != null) sb.AppendLine ("  " + Host.Dialog);
			lock (Host.Crashes) {
				foreach (var t in Host.Toasts.Skip (_toastsShown)) sb.AppendLine ("  toast \"" + t + "\"");
				_toastsShown = Host.Toasts.Count;
			}
			for (int i = 0; i < Host.Notifications.Count; i++)
				sb.AppendLine (string.Format ("  notification {0} \"{1}\" \"{2}\"", i, Host.Notifications [i].Title, Host.Notifications [i].Text));
			return sb.ToString ().TrimEnd ();
		}

		static void Describe (View v, StringBuilder sb, string indent)
		{
			if (v.Visibility != ViewStates.Visible) return;
			var text = v.Describe ();
			var id = v.Id != 0 ? Host.ResName ("Id", v.Id) : null;
			if (v is ListView list) {
				sb.AppendLine (indent + "#" + id + " ListView " + (list.Enabled ? "" : "(disabled)"));
				int row = 0;
				foreach (var r in list.Children) {
					if (r.Visibility == ViewStates.Visible)
						sb.AppendLine (indent + "  [" + row + "] " + string.Join (" | ", Shown (r).Select (x => x.Describe ()).Where (x => !string.IsNullOrEmpty (x))));
					row++;
				}
				return;
			}
			if (id != null || !string.IsNullOrEmpty (text)) {
				sb.AppendLine (indent + (id != null ? "#" + id + " " : "") + v.GetType ().Name + (text != null ? " " + (text.StartsWith ("<") || text.StartsWith ("page") || text.StartsWith ("toolbar") ? text : "\"" + text + "\"") : ""));
				indent += "  ";
			}
			foreach (var c in v.Children) Describe (c, sb, indent);
		}
	}
}
