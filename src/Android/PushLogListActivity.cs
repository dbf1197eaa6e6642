/*
 * Lists stored push messages through PushLogAdapter and opens PushLogDetailsActivity for the
 * tapped row. OnCreate builds the toolbar and list once. Each OnStart checks the disabled state,
 * loads the adapter from local data, awaits a PushLogDB refresh and loads again, updating the
 * empty-list label each time. OnDestroy drops the view and adapter references, which the code
 * after the await checks for.
 */
using System;
using System.Net;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;

using ME.Leolin.Shortcutbadger;
using Android.Support.V7.App;
using Android.Support.V7.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
	[Activity(ParentActivity = typeof(SettingsActivity))]
	public class PushLogListActivity :AppCompatActivity
	{
		private const string TAG = "PushLogListActivity";

		private ListView lstView;
		private PushLogAdapter adapter;
		private TextView txtNoMessage;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			this.SetContentView (Resource.Layout.PushLogList);
			var toolbar = FindViewById<global::Android.Support.V7.Widget.Toolbar> (Resource.Id.toolbar);
			txtNoMessage = FindViewById<TextView> (Resource.Id.txtNoMessage);
			SetSupportActionBar(toolbar);
			// The alias is shown in capitals when set, so "Inbox" becomes "INBOX"; otherwise the
			// title is "MESSAGES".
			this.SupportActionBar.Title = string.IsNullOrWhiteSpace(AppCore.CurrentAppInfo.MessagesAlias) ?("Messages").ToUpper() : AppCore.CurrentAppInfo.MessagesAlias.ToUpper();
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			var toolbarInfo = FindViewById<FrameLayout> (Resource.Id.message_toolbar);

			toolbarInfo.Visibility = ViewStates.Gone;

			lstView = FindViewById<ListView> (Resource.Id.listView);

			adapter = new PushLogAdapter (this);
			lstView.Adapter = adapter;

			lstView.ItemClick += this.OnItemClick;
		}

		protected override async void OnStart ()
		{
			base.OnStart ();

			AppCore.Analytics.SendScreenView ("Messages");
			ShortcutBadger.RemoveCount (this);

			if (this.HandleDisabled ()) {
				return;
			}
				
			this.adapter.ResetLogs ();
			// Fills the list from stored data first so it is shown while the refresh is still
			// running.
			txtNoMessage.Visibility = this.adapter.Count == 0 ? ViewStates.Visible : ViewStates.Gone;

			try {
				await AppCore.PushLogDB.RefreshDataAsync (30);

				// OnDestroy may have cleared the adapter while the refresh was awaited.
				if (this.adapter != null) {
					this.adapter.ResetLogs ();
					txtNoMessage.Visibility = this.adapter.Count == 0 ? ViewStates.Visible : ViewStates.Gone;

				}
			} catch (WebException ex) {
				// Network failures are only logged and the list shown before the refresh stays as
				// it is.
				TraceLog.Warn (TAG, "WebException refreshing push logs - {0}", ex);
			} catch (Exception ex) {
				TraceLog.Unexpected (TAG, ex, "OnStart");
			}
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			lstView.Adapter = null;
			lstView = null;
			txtNoMessage = null;
			adapter = null;
		}

		/// <summary>
		/// Returns true after redirecting so OnStart skips loading the list.
		/// </summary>
		private bool HandleDisabled()
		{
			// If the app is disabled redirect to a view telling this to the user
			if (AppCore.IsDisabled) {
				var intent = new Intent (this, typeof(DisabledAppActivity));
				intent.AddFlags (ActivityFlags.NoUserAction);
				this.StartActivity (intent);
				this.SetResult(Result.Canceled);
				this.Finish ();
				return true;
			}

			return false;
		}

		public void OnItemClick (object sender, AdapterView.ItemClickEventArgs e)
		{
			// The row's item id is passed on as the push log id; the details screen closes itself
			// for ids of 0 or less.
			var id = (int)e.Id;

			var intent = new Intent (this, typeof(PushLogDetailsActivity));
			intent.PutExtra ("id", id);
			this.StartActivity (intent);
		}
	}
}
