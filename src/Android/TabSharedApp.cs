/*
 * Lists the shared favorites. A tap resolves the favorite's tenant, loads it with TenantHelper,
 * and restarts MainActivity in a fresh task with the tenant's URL. TenantHelper is given
 * RegisterForTenantPush as its callback.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Common.Helpers;
using System.Threading.Tasks;
using Fragment = Android.Support.V4.App.Fragment;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class TabSharedApp : Fragment 
	{
		ListView lstView;
		FavoriteAdapter adapter;
		TextView txtNoMessage;
		Intent mainIntent;
		Activity _ctx;

		const string TAG = "TabSharedApp";

		public TabSharedApp()
		{

		}

		public TabSharedApp(Activity ctx)
		{
		    _ctx = ctx;

		}
			
		public override View OnCreateView (LayoutInflater inflater,
			ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate (Resource.Layout.TabSharedApp, container, false);
		    lstView = view.FindViewById<ListView>(Resource.Id.appScreenListView);
		    txtNoMessage =  view.FindViewById<TextView>(Resource.Id.txtNoMessage);

			// The adapter is rebuilt on each view creation, using the Activity passed to the
			// constructor.
			adapter = new FavoriteAdapter (_ctx, isSharedApp: true);
			lstView.Adapter = adapter;
			lstView.ItemClick += OnItemClick;

			return view;
		}

		public override void OnStart ()
		{
			base.OnStart ();
			if (adapter != null) {
				adapter.ResetFavorites ();
				txtNoMessage.Visibility = adapter.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
			}
		}
	

		/// <summary>
		/// async void, so exceptions after the await cannot be caught by the caller.
		/// </summary>
		public async void OnItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			var id = (int)e.Id;
			int? tenantId = null;

			Tenant tenant;

			// Row id 0 stands for the master tenant. Other ids map to the favorite's tenant id,
			// with 0 used when it has none.
			if (id != 0) {
				tenantId = AppCore.FavoriteDB.GetTenantId(id);
				tenant = AppCore.TenantDB.FindTenant(tenantId.HasValue ? tenantId.Value : 0);
			} else {
				tenant = AppCore.TenantDB.ConstructMasterTenant();
			}

			var tenantHelper = new TenantHelper(RegisterForTenantPush);
			var result = await tenantHelper.LoadTenant(tenant);
			string message;
			string status;
			// TryGetValue leaves message null when the key is missing.
			result.TryGetValue("Message", out message);
			result.TryGetValue("Status", out status);
			// Only the message "Failed" stops navigation, and it is shown in a toast.
			if(!string.IsNullOrEmpty(message) && !string.IsNullOrEmpty(message) && message == "Failed")
			{
				Toast.MakeText (_ctx, message, ToastLength.Long).Show ();
				return;
			}

            mainIntent = new Intent (_ctx, typeof(MainActivity));
			// The url extra is added only for a tenant that has a non-empty URL.
			if (tenant != null && !string.IsNullOrEmpty(tenant.Url))
			{
				mainIntent.PutExtra("url", tenant.Url);
			}
			// ClearTask, with the NewTask it needs, replaces the whole back stack with the newly
			// loaded tenant's MainActivity.
			mainIntent.AddFlags (ActivityFlags.ClearTask | ActivityFlags.NewTask);
			StartActivity (mainIntent);
		}

		/// <summary>
		/// The refresh timeout is reset before registration, which then runs on the thread pool
		/// with the tenant notify list.
		/// </summary>
		public async void RegisterForTenantPush()
		{
			AppCore.PushLogDB.ResetRefreshTimeout();
			await Task.Run(() => GcmService.RegisterAzure(_ctx, AppCore.TenantDB.NotifyList()));
		}
	  


	}
}
