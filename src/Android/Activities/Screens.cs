/*
 * Holds five activities for the secondary screens. SettingsActivity builds each menu button
 * through Entry, which labels it with an app-info alias or a default text and hides it when its
 * condition fails. FavoriteDetailsActivity loads one favourite by the URL in its intent and then
 * either saves trimmed edits or deletes it through AppCore.FavoriteDB. DisabledAppActivity shows
 * the disabled page or a plain text. On every start it asks for fresh app info, and once the app
 * is no longer disabled it relaunches MainActivity in a new task. ChoosePreviewActivity fetches
 * and saves app info for an e-mail and app id pair before opening MainActivity, and
 * FavoritesActivity sizes its pager by whether the app is multi-tenant.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android.Adapters;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Reached from the main screen's menu: messages, tenant choice, favourites, the tour, sharing
	/// the app and reloading the main page.
	/// </summary>
	[Activity (ParentActivity = typeof (MainActivity))]
	public class SettingsActivity : AppCompatActivity
	{
		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.Settings);
			SetSupportActionBar (FindViewById<Toolbar> (Resource.Id.toolbar));
			SupportActionBar.Title = "SETTINGS";
			SupportActionBar.SetDisplayHomeAsUpEnabled (true);
			// Read once, so every entry below works from the same app-info object.
			var app = AppCore.CurrentAppInfo;

			Entry (Resource.Id.settingsMessages, app.MessagesAlias, "Messages", true, () => StartActivity (typeof (PushLogListActivity)));
			// The tenant entry needs both a multi-tenant app and the app's own ShowChooseTenant
			// flag.
			Entry (Resource.Id.settingsTenant, app.ChooseTenantAlias, "Choose Tenant", AppCore.IsMulti && app.ShowChooseTenant, () => StartActivity (typeof (ChooseTenantActivity)));
			// With a null alias, Entry always falls back to the default text, so this label is
			// always "Favorites".
			Entry (Resource.Id.settingsFavorites, null, "Favorites", true, () => StartActivity (typeof (Activities.FavoritesActivity)));
			Entry (Resource.Id.settingsTour, app.WalkThroughAlias, "Tour", app.ShowWalkThrough, () => StartActivity (typeof (SingleTour)));
			// Shown only when there is share text. The chooser lets the user pick the receiving
			// app for a plain-text send.
			Entry (Resource.Id.settingsShare, app.ShareMessageAlias, "Share", AppCore.ShareContent != null, () => {
				var share = new Intent (Intent.ActionSend);
				share.SetType ("text/plain");
				share.PutExtra (Intent.ExtraText, AppCore.ShareContent);
				StartActivity (Intent.CreateChooser (share, "Share"));
			});
			Entry (Resource.Id.settingsReload, null, "Reload", true, () => {
				// Nothing is reloaded here. The request is only recorded under
				// KEY_WEBVIEW_REFRESH, and Commit writes it synchronously before Finish closes the
				// screen.
				PersistentLayer.Instance.Edit ().PutBool ("KEY_WEBVIEW_REFRESH", true).Commit ();
				Finish ();
			});
		}

		/// <summary>
		/// The label falls back to text when alias is null, empty or whitespace; for example, an
		/// alias of "  " gives "Messages". A hidden button still gets its click handler. Each call
		/// adds one more handler, so Entry is meant to be called once per button.
		/// </summary>
		void Entry (int id, string alias, string text, bool shown, Action open)
		{
			var button = FindViewById<Button> (id);
			button.Text = string.IsNullOrWhiteSpace (alias) ? text : alias;
			button.Visibility = shown ? ViewStates.Visible : ViewStates.Gone;
			button.Click += (s, e) => open ();
		}
	}

	/// <summary>
	/// Shows, edits or deletes the favourite named by the "FavoriteUrl" extra.
	/// </summary>
	[Activity]
	public class FavoriteDetailsActivity : AppCompatActivity
	{
		Favorite _favorite;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.FavoriteDetails);
			// FindFavoriteByUrl is called with isApp left at false, so only non-shared favourites
			// match. A missing extra or an unknown URL gives null.
			_favorite = AppCore.FavoriteDB.FindFavoriteByUrl (Intent.GetStringExtra ("FavoriteUrl"));
			if (_favorite == null) {
				Toast.MakeText (this, "Favorite not found", ToastLength.Short).Show ();
				// The return after Finish keeps the rest of OnCreate from running with a null
				// favourite.
				Finish ();
				return;
			}
			var name = FindViewById<EditText> (Resource.Id.favoriteName);
			var url = FindViewById<EditText> (Resource.Id.favoriteUrl);
			name.Text = _favorite.Name;
			url.Text = _favorite.Url;

			FindViewById<Button> (Resource.Id.favoriteSave).Click += (s, e) => {
				// Whitespace-only input is rejected here, so the trimmed values stored below are
				// never empty.
				if (string.IsNullOrWhiteSpace (name.Text) || string.IsNullOrWhiteSpace (url.Text)) {
					Toast.MakeText (this, "Name and address can't be empty", ToastLength.Short).Show ();
					return;
				}
				_favorite.Name = name.Text.Trim ();
				_favorite.Url = url.Text.Trim ();
				// UpdateFavorite's result is ignored, and the screen closes whether or not a row
				// changed.
				AppCore.FavoriteDB.UpdateFavorite (_favorite);
				Finish ();
			};
			FindViewById<Button> (Resource.Id.favoriteDelete).Click += (s, e) => {
				AppCore.FavoriteDB.DeleteFavorite (_favorite);
				Finish ();
			};
		}
	}

	/// <summary>
	/// Shown while the app is disabled: the app's disabled page, or a plain message. Each start asks
	/// the service again, and the app comes back once it is active.
	/// </summary>
	[Activity]
	public class DisabledAppActivity : AppCompatActivity
	{
		const string TAG = "DisabledAppActivity";

		/// <summary>
		/// Any failure is logged and swallowed, so the caller goes on with whatever app info
		/// AppCore already holds.
		/// </summary>
		public static async Task UpdateAppInfo (Context context)
		{
			try {
				await AppInfoCache.UpdateAppInfo ();
			} catch (Exception e) {
				TraceLog.Unexpected (TAG, e, "UpdateAppInfo");
			}
		}

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.DisabledApp);
			var uri = AppCore.CurrentAppInfo.DisabledUri;
			if (string.IsNullOrWhiteSpace (uri)) {
				FindViewById<TextView> (Resource.Id.disabledText).Visibility = ViewStates.Visible;
			} else {
				FindViewById<WebView> (Resource.Id.disabledView).LoadUrl (uri);
			}
		}

		/// <summary>
		/// Because this is async void, OnStart returns to the platform before the update finishes,
		/// and the check below runs later.
		/// </summary>
		protected override async void OnStart ()
		{
			base.OnStart ();
			AppInfoCache.ResetAppInfoTimeout ();
			await UpdateAppInfo (this);
			// IsFinishing stops a relaunch after the user has already left. ClearTask together
			// with NewTask drops this screen from the back stack, so Back cannot return to it.
			if (!AppCore.IsDisabled && !IsFinishing) {
				StartActivity (new Intent (this, typeof (MainActivity)).AddFlags (ActivityFlags.ClearTask | ActivityFlags.NewTask));
			}
		}
	}

	/// <summary>
	/// The start of a preview build: loads the app named by an e-mail and an app id.
	/// </summary>
	[Activity]
	public class ChoosePreviewActivity : AppCompatActivity
	{
		const string TAG = "ChoosePreviewActivity";

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.ChoosePreview);
			var email = FindViewById<EditText> (Resource.Id.previewEmail);
			var appId = FindViewById<EditText> (Resource.Id.previewAppId);
			var message = FindViewById<TextView> (Resource.Id.previewMessage);
			var load = FindViewById<Button> (Resource.Id.previewLoad);

			// The button stays disabled while a request runs, to avoid a second load. The finally
			// block re-enables it after a null result, an error or success.
			load.Click += async (s, e) => {
				if (string.IsNullOrWhiteSpace (email.Text) || string.IsNullOrWhiteSpace (appId.Text)) {
					message.Text = "Enter your e-mail and the app id.";
					return;
				}
				load.Enabled = false;
				try {
					// Trimmed values are sent, while the not-found message below quotes the fields
					// as typed.
					var info = await AppInfoCache.GetAppInfoAsync (email.Text.Trim (), appId.Text.Trim ());
					if (info == null) {
						message.Text = string.Format ("No app {0} found for {1}.", appId.Text, email.Text);
						return;
					}
					// Saving is awaited, so MainActivity starts only after the new app info has
					// been stored.
					await AppCore.SaveAppInfo (info);
					StartActivity (new Intent (this, typeof (MainActivity)));
					Finish ();
				} catch (Exception ex) {
					TraceLog.Unexpected (TAG, ex, "Load preview");
					message.Text = "The app could not be loaded, try again.";
				} finally {
					load.Enabled = true;
				}
			};
		}
	}
}

namespace GaldaLin.TouchApp.Viewer.Android.Activities
{
	/// <summary>
	/// The favourites: this app's screens, and in multi-tenant apps a tab of shared apps.
	/// </summary>
	[Activity (ParentActivity = typeof (SettingsActivity))]
	public class FavoritesActivity : AppCompatActivity
	{
		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.Favorites);
			SetSupportActionBar (FindViewById<Toolbar> (Resource.Id.toolbar));
			SupportActionBar.Title = "FAVORITES";
			SupportActionBar.SetDisplayHomeAsUpEnabled (true);
			// The pager gets two pages in a multi-tenant app and one page otherwise.
			FindViewById<ViewPager> (Resource.Id.favoritesPager).Adapter = new FavoritePagerAdapter (SupportFragmentManager, AppCore.IsMulti ? 2 : 1, this);
		}
	}
}
