/*
 * Lists the non-shared favorites through FavoriteAdapter. A tap opens MainActivity with the
 * favorite's id. A long press opens a context menu that either edits the favorite in
 * FavoriteDetailsActivity or deletes it and refreshes the list. The empty-list message is shown
 * whenever the adapter has no items.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Common.Helpers;
using Fragment = Android.Support.V4.App.Fragment;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class TabAppScreen : Fragment 
	{
		ListView lstView;
		FavoriteAdapter adapter;
		TextView txtNoMessage;
		Intent mainIntent;
		Intent favIntent;
		TextView _txtView;

		const int EDIT_FAVORITE = 0;
		const int DELETE_FAVORITE = 1;


		public TabAppScreen()
		{

		}

		/// <summary>
		/// The adapter and both intents are created only here. With the parameterless constructor
		/// they stay null, and OnStart then skips its refresh.
		/// </summary>
		public TabAppScreen(Activity ctx)
		{
			
			
			adapter = new FavoriteAdapter(ctx, isSharedApp: false);
			mainIntent = new Intent (ctx, typeof(MainActivity));
			favIntent = new Intent(ctx, typeof(FavoriteDetailsActivity));

		

		}

		public override View OnCreateView (LayoutInflater inflater,
			ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate (Resource.Layout.TabAppScreen, container, false);
			// Retaining the instance keeps the constructor-built adapter and intents across
			// configuration changes.
			RetainInstance = true;
			lstView = view.FindViewById<ListView>(Resource.Id.appScreenListView);
			txtNoMessage =  view.FindViewById<TextView>(Resource.Id.txtNoMessage);


		    lstView.Adapter = adapter;

			lstView.ItemClick += OnItemClick;

			RegisterForContextMenu (lstView);

			return  view;
		}
			

		public override void OnStart ()
		{
			base.OnStart ();
			// The favorites are reloaded on every start, so edits made elsewhere show up.
			if (adapter != null) {
				adapter.ResetFavorites ();
				txtNoMessage.Visibility = adapter.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
			}
		}

		public void OnItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// The adapter's row id is used as the favorite id. The same intent is reused, and each
			// click overwrites the extra.
			var id = (int)e.Id;

			mainIntent.PutExtra("FavId",id);
			base.StartActivity (mainIntent);
		}
			

		  public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
		  {
		      // The casts assume each list row is a RelativeLayout.
		      var info =(AdapterView.AdapterContextMenuInfo) menuInfo;

			  var targetView = (RelativeLayout)info.TargetView;
			  // The URL text of the pressed row is captured when the menu opens, because
			  // OnContextItemSelected reads it back from _txtView.
			  _txtView = targetView.FindViewById<TextView>(Resource.Id.DestinationTextView);

		      menu.SetHeaderTitle("Favorites Menu");
		      menu.Add(0, EDIT_FAVORITE, 0, "Edit");
		      menu.Add(0, DELETE_FAVORITE, 0, "Delete");

		  }

			public override bool OnContextItemSelected(IMenuItem item)
		  {
			string url = _txtView.Text;

		      if (item.ItemId.Equals(EDIT_FAVORITE))
		      {
					favIntent.PutExtra("FavoriteUrl", url);
					base.StartActivity (favIntent);
		      }

		      else if (item.ItemId.Equals(DELETE_FAVORITE))
		      {
					// The favorite is looked up by its URL, deleted, and the list and empty
					// message are then refreshed.
					AppCore.FavoriteDB.DeleteFavorite(AppCore.FavoriteDB.FindFavoriteByUrl(url, false));
					adapter.ResetFavorites();
		            lstView.Adapter = adapter;
					txtNoMessage.Visibility = adapter.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
		      }
		     
		       // Returns true, so every selection counts as handled.
		       return true;
		  }


			
	}
}
