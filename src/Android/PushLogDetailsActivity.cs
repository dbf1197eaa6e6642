/*
 * Shows one stored push message. OnCreate reads the log id from the intent, loads the record from
 * AppCore.PushLogDB, marks it read and hands off to PopulateUI, which fills the labels and, when
 * the message has a URL, asks PushImageDownloader what the link points to. Image links and video
 * thumbnails are fetched with WebClient and scaled in ResizeDownloadedImage to fit the screen
 * before they are shown. The id, data and extra fields set in OnCreate are read later by the menu
 * handlers and OpenUrl, which share or delete the message or open its link in another app or in
 * MainActivity.
 */
using System;
using System.Net;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

using Newtonsoft.Json;
using ME.Leolin.Shortcutbadger;

using Android.Support.V7.App;
using Android.Support.V7.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// ParentActivity makes the message list the Up target of the toolbar's back arrow.
	/// </summary>
	[Activity(ParentActivity = typeof(PushLogListActivity))]
	public class PushLogDetailsActivity : AppCompatActivity
	{
		private const string TAG = "PushLogDetailsActivity";

		private ImageView imgThumb;
		/// <summary>
		/// Created only in PopulateUI and only when the message has a URL.
		/// </summary>
		private PushImageDownloader _imgDownloader;

		private int id;
		/// <summary>
		/// Null until OnCreate loads it; OpenUrl checks for that before touching it.
		/// </summary>
		private PushLog.Logs data;
		/// <summary>
		/// JSON parsed from data.Data; OpenUrl treats a null value as "not external".
		/// </summary>
		private PushLog.LogExtraProperties extra;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			this.SetContentView (Resource.Layout.PushLogDetails);
				
			// Get data passed to the activity
			this.id = this.Intent.GetIntExtra ("id", -1);

			// GetIntExtra returns -1 when the extra is missing, so a missing id and any id of 0 or
			// less both end the activity before the database is read.
			if (id <= 0) {
				TraceLog.Error (TAG, "Log Id '{0}' was less than 0", id);
				Finish ();
				return;
			}

			// Get our UI controls from the loaded layout
			TextView lblDate = FindViewById<TextView> (Resource.Id.lblDate);
			TextView txtMessage = FindViewById<TextView> (Resource.Id.txtMessage);
			Button btnUrl = FindViewById<Button> (Resource.Id.btnUrl);
			var toolbar = FindViewById<global::Android.Support.V7.Widget.Toolbar> (Resource.Id.toolbar);
			SetSupportActionBar(toolbar);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			// The button stays hidden unless PopulateUI finds a non-empty URL.
			btnUrl.Visibility = ViewStates.Gone;

			AppCore.Analytics.SendEvent("Push", "Viewed Push", id.ToString());

			// Get data from our database
			data = AppCore.PushLogDB.Get (id);

			if (data == null) {
				TraceLog.Error (TAG, "Message '{0}' Could Not Be Found in PushLogDB", id);
				Toast.MakeText (this, "Message Could Not Be Found", ToastLength.Long).Show ();
				Finish ();
				return;
			}

			// Parsed once here so OpenUrl can read IsExternal without parsing again.
			extra = JsonConvert.DeserializeObject<PushLog.LogExtraProperties> (data.Data);

			// If this message hasn't been viewed let's mark it read so the notification 
			// badge number changes
			if (data.IsRead == false) {
				data.IsRead = true;
				AppCore.PushLogDB.Update (data);

				// Records the refresh result as soon as the read flag changes, so it is already in
				// place whichever way the user leaves.
				SetRefresh ();
			}

			this.PopulateUI ();
		}

		private async void PopulateUI()
		{
            // Nothing is filled in once Finish has been called.
            if (IsFinishing)
            {
                return;
            }
			TextView lblDate = FindViewById<TextView> (Resource.Id.lblDate);
			TextView lblTitle = FindViewById<TextView> (Resource.Id.lblTitle);
			TextView txtMessage = FindViewById<TextView> (Resource.Id.txtMessage);
			Button btnUrl = FindViewById<Button> (Resource.Id.btnUrl);

			imgThumb = FindViewById<ImageView> (Resource.Id.imgThumb);

			lblDate.Text = this.data.DateSent.ToShortDateString ();
			lblTitle.Text = this.data.Title;
			txtMessage.Text = this.data.Message;
			this.SupportActionBar.Title = "Push Details";
			// The handler is wired even when the button stays hidden, because OpenUrl checks the
			// URL itself.
			btnUrl.Click += this.OpenUrl;

			if (string.IsNullOrEmpty (data.Url)) {
				btnUrl.Visibility = ViewStates.Gone;
			} else {
				btnUrl.Visibility = ViewStates.Visible;
				btnUrl.Text = data.Url;
				_imgDownloader = new PushImageDownloader (data.Url);
				// Any type other than "html" goes to SetPics, which picks an icon and, for images,
				// also starts a download.
				var type = await _imgDownloader.GetImageType ();
				if (type != "html") {
					SetPics (type);
				}

				// Runs whatever type was reported; when it finds a video link, the thumbnail from
				// VideoImageUri replaces any icon once it arrives.
				var isVideo = await _imgDownloader.CheckVideoUrls ();
				if (isVideo) {
					this.DownloadImage (_imgDownloader.VideoImageUri);
				}

			}
		}

		/// <summary>
		/// Maps the downloader's type string to an attachment icon. Unknown types leave the
		/// thumbnail unchanged. For "image" the icon is set at once and is replaced later by the
		/// downloaded picture.
		/// </summary>
		private void SetPics (string imgType)
		{
			int? img = null;

			switch (imgType) {
			case "image":
				img = Resource.Drawable.ic_attach_image;
				Uri websiteUri;
				// Only an absolute URL is downloaded; "example.com/a.png" fails TryCreate, so only
				// the icon is shown.
				var gotUri = Uri.TryCreate (data.Url, UriKind.Absolute, out websiteUri);
				if (gotUri) {
					this.DownloadImage (websiteUri);
				}
				break;
			case "video":
				img = Resource.Drawable.ic_attach_video;
				break;
			case "audio":
				img = Resource.Drawable.ic_attach_audio;
				break;
			case "excel":
				img = Resource.Drawable.ic_attach_excel;
				break;
			case "doc":
				img = Resource.Drawable.ic_attach_word;
				break;
			default:
				img = null;
				break;
			}

			if (img != null) {
				imgThumb.SetImageResource ((int)img);
			}	
		}

		/// <summary>
		/// A new WebClient serves each download and is disposed in the completion handler.
		/// </summary>
		private void DownloadImage (Uri imageUri)
		{
			WebClient client = new WebClient ();
			client.DownloadDataCompleted += this.ResizeDownloadedImage;
			client.DownloadDataAsync (imageUri);
		}

		private void ResizeDownloadedImage (object s, DownloadDataCompletedEventArgs t)
		{
			((WebClient)s).Dispose ();
			if (t == null) {
				return;
			}

			// Reading Result throws when the download failed or was cancelled, so the thumbnail is
			// left as it was.
			try {
				byte[] result = t.Result;
			} catch (Exception ex) {
				return;
			}

			byte[] b = t.Result;
			Drawable drawable = new global::Android.Graphics.Drawables.BitmapDrawable (this.Resources, BitmapFactory.DecodeByteArray (b, 0, b.Length));

			int currHeight = drawable.IntrinsicHeight;
			int currWidth = drawable.IntrinsicWidth;
			// Don't resize null images 
			if (currHeight == 0 || currWidth == 0) {
				return;
			}

			// On a 1080x1920 display the box is 972 wide and 1056 high; a 2000x1000 image
			// overflows the width, so it is scaled to 972x486, keeping its 2:1 shape.
			double maxHeight = this.Resources.DisplayMetrics.HeightPixels * 0.55;
			double maxWidth = this.Resources.DisplayMetrics.WidthPixels * 0.9;

			if (currHeight > maxHeight || currWidth > maxWidth) {
				double newHeight;
				double newWidth;
				// Scales by the side that overflows more: 1000/1056 is about 0.95 and 2000/972
				// about 2.06, so the width wins in the example.
				if (currHeight / maxHeight > currWidth / maxWidth) {
					newHeight = maxHeight;
					float ratio = (float)currWidth / (float)currHeight;
					newWidth = ratio * newHeight;
				} else {
					newWidth = maxWidth;
					float ratio = (float)currHeight / (float)currWidth;
					newHeight = ratio * newWidth;
				}
				Bitmap bMap = ((BitmapDrawable)drawable).Bitmap;
				drawable = new BitmapDrawable (this.Resources, Bitmap.CreateScaledBitmap (bMap, (int)newWidth, (int)newHeight, false));
			}

			imgThumb.SetImageDrawable (drawable);
		}

		/// <summary>
		/// Stores an Ok result with action "refresh" for any activity that started this one for a
		/// result; the activity keeps running.
		/// </summary>
		public void SetRefresh ()
		{
			var intent = new Intent (this, typeof(PushLogListActivity));
			intent.PutExtra ("action", "refresh");
			this.SetResult (Result.Ok, intent);
		}

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			MenuInflater.Inflate (Resource.Menu.menu_push_msg, menu);
			return base.OnCreateOptionsMenu (menu);
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			if (item != null) {
				if (item.ItemId == Resource.Id.to_share) {
					AppCore.Analytics.SendEvent ("Push", "Shared Push", this.id.ToString ());
					string share;

					string appUrl = AppCore.ShareContent;

					string subMessage;

					// Messages over 20 characters are cut: "Everything is half off today" becomes
					// "Everything is half o...". An empty message becomes a single space.
					if (!string.IsNullOrEmpty (data.Message)) {
						if (data.Message.Length > 20) {
							subMessage = data.Message.Substring (0, 20);
							subMessage += "...";
						} else {
							subMessage = data.Message;
						}
					} else {
						subMessage = " ";
					}

					// Only a null URL drops the link line; an empty URL still uses the longer
					// format, which leaves a blank line.
					if (data.Url == null) {
						share = string.Format ("{0} - {1}\n{2}", data.Title, subMessage, appUrl);
					} else {
						share = string.Format ("{0} - {1}\n{2}\n\n{3}", data.Title, subMessage, data.Url, appUrl);
					}

					Intent intent = new Intent (Intent.ActionSend);
					intent.SetType ("text/plain");
					intent.PutExtra (Intent.ExtraText, share);
					this.StartActivity (Intent.CreateChooser (intent, "Share Message"));
				} else if (item.ItemId == Resource.Id.delete) {
                    // The delete happens only in the Yes callback; No just closes the dialog.
                    var builder = new global::Android.Support.V7.App.AlertDialog.Builder(this);
                    builder.SetMessage("Are you sure you want to delete the message?")
                      .SetPositiveButton(global::Android.Resource.String.Yes, (s, e) =>
                    {
                    // With no database there is nothing to mark, so the dialog closes and the
                    // activity stays open.
                    if (AppCore.PushLogDB == null)
                    {
                            return;
                    }

                    AppCore.Analytics.SendEvent("Push", "Deleted Push", this.id.ToString());
                    // The record is only flagged as deleted; the refresh result is then set before
                    // Finish, so it reaches the caller.
                    AppCore.PushLogDB.MarkDeleted(this.id);

                    this.SetRefresh();

                    Finish();
                })
                    .SetNegativeButton(global::Android.Resource.String.No, (s, e) =>
                    {
                        return;
                    })
                    .Show();
                }
			}

			// Every item, including the handled share and delete items, is also passed to the base
			// implementation.
			return base.OnOptionsItemSelected (item);
		}

		protected override void OnStart ()
		{
			base.OnStart ();

			AppCore.Analytics.SendScreenView ("Push");
			// Clears the launcher badge count when the message is shown.
			ShortcutBadger.RemoveCount (this);

			// The return value is not needed here because HandleDisabled finishes the activity
			// itself.
			this.HandleDisabled ();
		}

		public void OpenUrl (object sender, EventArgs e)
		{
			if (data == null) {
				return;
			}

			var uri = data.Url;
			if (string.IsNullOrWhiteSpace(uri)) {
				
				TraceLog.Error(TAG, "Url is invalid for push log id:{0}", id);
				Toast.MakeText(this, "Error with link", ToastLength.Short).Show();
				
				return;
			}

			AppCore.Analytics.SendEvent ("Push", "URL", id.ToString ());

			if (!uri.Contains (":")) {
				uri = "http://" + uri;
			}

			// When GDHelper takes the link, nothing else runs.
			if (GDHelper.HandleLink(this, uri)) {
				return;
			}

			// Defaults to false, opening in the app, when the extra data or its IsExternal value
			// is missing.
			bool external = (extra == null ? (bool?)null : extra.IsExternal) ?? false;

			// Check GDHelper policy to override custom push url and behaviour.
			if (GDHelper.AppPolicy.DisablePushUrlOpenBrowser)
			{ 
				external = false;
			}

			if (external) {
				var link = global::Android.Net.Uri.Parse (uri);
				var intent = new Intent (Intent.ActionView, link);

				// Without a matching app StartActivity throws, so the user is told and the
				// activity stays open.
				try {
					this.StartActivity (intent);
				} catch (ActivityNotFoundException) {
					Toast.MakeText (this, "No Activity found to handle link", ToastLength.Long).Show ();
					TraceLog.Warn (TAG, "Unable to find an activity to view:{0}", link);
				}
			} else {
				var intent = new Intent (this, typeof(MainActivity));
				intent.PutExtra ("url", uri);
				// ClearTop reuses an existing MainActivity from the back stack with the new url
				// instead of stacking another one; this screen then closes.
				intent.AddFlags (ActivityFlags.ClearTop);
				StartActivity (intent);
				Finish ();
			}
		}

		private bool HandleDisabled()
		{
			// If the app is disabled redirect to a view telling this to the user
			if (AppCore.IsDisabled) {
				var intent = new Intent (this, typeof(DisabledAppActivity));
				intent.AddFlags (ActivityFlags.NoUserAction);
				StartActivity (intent);
				// A Canceled result means the list doesn't get a "refresh" result from a
				// disabled-app redirect.
				this.SetResult(Result.Canceled);
				this.Finish ();
				return true;
			}

			return false;
		}
	}
}
