/*
 * Feeds a list view of favorites in one of two modes chosen at construction: the favourites list
 * or the shared-app list. ResetFavorites reloads rows from the favorite store, filtered by the
 * current tenant in multi-tenant mode, and in shared mode puts a master entry first. GetView binds
 * each row's text and two buttons, attaching their click handlers through SetClick so a reused row
 * keeps one handler per button. In shared mode the edit button deletes the favorite and the open
 * button loads a tenant before starting the main screen. Otherwise the buttons open the details
 * screen or the main screen with the favorite id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android.Activities;
using GaldaLin.TouchApp.Viewer.Common.Helpers;
using Android.Animation;

namespace GaldaLin.TouchApp.Viewer.Android
{
   public class FavoriteAdapter : BaseAdapter<Favorite>
   {
      Activity _ctx;
      /// <summary>
      /// True for the shared-app list; it switches what the row buttons do and how ResetFavorites
      /// queries the store.
      /// </summary>
      bool _isSharedApp;
      const string TAG = "Favorite Adapter";

      public FavoriteAdapter(Activity ctx, bool isSharedApp)
      {
         _isSharedApp = isSharedApp;
         _ctx = ctx;
      }

      List<Favorite> _favorites = new List<Favorite>();
      object _lock = new object();
      // The click handler each row button has now, so a recycled row drops the one of its last bind.
      Dictionary<View, EventHandler> _clicks = new Dictionary<View, EventHandler>();

      public override Favorite this[int index]
      {
         get { return _favorites[index]; }
      }


      public override int Count
      {
         get { return _favorites.Count; }
      }

      public override long GetItemId(int position)
      {
         // Row ids are favorite ids; in shared mode the master row's id is the master tenant id.
         return _favorites[position].Id;
      }

      public override bool HasStableIds
      {
         get { return true; }
      }

      public void ResetFavorites()
      {

         lock (_lock)
         {
            _favorites.Clear();

            // Null means no tenant filter; in multi mode it is the current tenant's id, or 0 when
            // there is no current tenant.
            int? tenantId = null;
            if (AppCore.IsMulti)
            {
               tenantId = 0;
               Tenant t = AppCore.TenantDB.CurrentTenant;
               if (t != null)
               {
                  tenantId = t.Id;
               }
            }


            if (_isSharedApp)
            {
               Tenant masterTenant = AppCore.TenantDB.ConstructMasterTenant();
               _favorites.Add(new Favorite() { Id = masterTenant.Id, IsSharedApp = true, Name = masterTenant.Name, Url = masterTenant.Url });
               // After the master row is added, shared mode sets the tenant back to null, so the
               // store is queried the same way as outside multi mode.
               tenantId = null;
            }
            TraceLog.Debug(TAG, "Adding tenants/url to list");
            _favorites.AddRange(AppCore.FavoriteDB.GetFavorites(_isSharedApp, tenantId, AppCore.CurrentAppInfo.AppId));
         }



         NotifyDataSetChanged();
      }

      public override View GetView(int position, View convertView, ViewGroup parent)
      {
         // A fresh 150 ms animator per bind runs from 100 down to 40, which AnimateBtn turns into
         // alpha 1.0 to 0.4; both buttons of the row share it.
         ValueAnimator animator = ValueAnimator.OfInt(100, 40);
         animator.SetDuration(150);

         // Without an activity no view is inflated, and a null convertView is returned as is.
         if (convertView == null && _ctx != null)
         {
            convertView = _ctx.LayoutInflater.Inflate(Resource.Layout.list_favorite_layout, parent, false);
         }

         if (convertView != null)
         {
            Favorite favorite = this[position];

            TextView nameText = convertView.FindViewById<TextView>(Resource.Id.NameTextView);
            nameText.Text = favorite.Name;

            TextView destText = convertView.FindViewById<TextView>(Resource.Id.DestinationTextView);
            destText.Text = favorite.Url;

            var imageEdit = convertView.FindViewById<ImageView>(Resource.Id.ImageEditFavorite);
            imageEdit.Focusable = false;
            imageEdit.FocusableInTouchMode = false;
            imageEdit.Clickable = true;
            // Each bind replaces the handler of the row's earlier bind, so a recycled row acts
            // only on the favorite it shows now.
            SetClick(imageEdit, (sender, e) =>
            {
               AnimateBtn(animator, imageEdit);

               if (_isSharedApp)
               {
                  AppCore.FavoriteDB.DeleteFavorite(favorite);
                  // Reloading after the delete drops the row and notifies the list.
                  ResetFavorites();
               }
               else
               {
                  Intent favDetailIntent = new Intent(_ctx, typeof(FavoriteDetailsActivity));
                  favDetailIntent.PutExtra("FavoriteUrl", favorite.Url);
                  _ctx.StartActivity(favDetailIntent);
               }
            });

            // Master rows cannot be hidden or edited; in the favourites list only the alias match
            // applies, in the shared list the literal "Master" name matches too. A recycled master
            // row gets its button back for any other row.
            imageEdit.Visibility = ViewStates.Visible;
            if ((_isSharedApp && favorite.Name == "Master") || favorite.Name == AppCore.CurrentAppInfo.MasterAppAlias)
            {
               imageEdit.Visibility = ViewStates.Gone;
            }
            else if (_isSharedApp)
            {
               imageEdit.SetImageResource(Resource.Drawable.Hiddeneye);
               imageEdit.SetPadding(3, 3, 3, 3);
            }

            var imageOpen = convertView.FindViewById<ImageView>(Resource.Id.ImageOpenFavorite);

            imageOpen.Focusable = false;
            imageOpen.FocusableInTouchMode = false;
            imageOpen.Clickable = true;
            SetClick(imageOpen, async (sender, e) =>
            {
               Intent i = new Intent(_ctx, typeof(MainActivity));

               if (_isSharedApp)
               {
                  AnimateBtn(animator, imageOpen);

                  Tenant tenant;
                  if (favorite.Name == "Master" || favorite.Name == AppCore.CurrentAppInfo.MasterAppAlias)
                  {
                     tenant = AppCore.TenantDB.ConstructMasterTenant();
                  }
                  else
                  {
                     // A favorite without a tenant id is looked up as tenant 0.
                     tenant = AppCore.TenantDB.FindTenant(!favorite.TenantId.HasValue ? 0 : favorite.TenantId.Value);
                  }

                  // RegisterForTenantPush is handed to the helper as a callback.
                  TenantHelper tenantHelper = new TenantHelper(() => RegisterForTenantPush());
                  var result = await tenantHelper.LoadTenant(tenant);

                  string status, message;
                  result.TryGetValue("Message", out message);
                  result.TryGetValue("Status", out status);

                  // On a Failed message a toast shows it and the main screen is not started.
                  if (!string.IsNullOrEmpty(message) && !string.IsNullOrEmpty(message) && message == "Failed")
                  {
                     Toast.MakeText(_ctx, message, ToastLength.Long).Show();
                     return;
                  }

                  i = new Intent(_ctx, typeof(MainActivity));
                  if (tenant != null && !string.IsNullOrEmpty(tenant.Url))
                  {
                     i.PutExtra("url", tenant.Url);
                  }
                  // ClearTask, with the NewTask it needs, starts the main screen on an emptied task,
                  // so back does not return to the list.
                  i.AddFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
                  _ctx.StartActivity(i);

               }
               else
               {
                  AnimateBtn(animator, imageOpen);
                  // Outside shared mode the main screen gets the favorite id as the FavId extra.
                  i.PutExtra("FavId", favorite.Id);
                  _ctx.StartActivity(i);
               }
            });
         }

         return convertView;
      }

      /// <summary>
      /// Keyed by view rather than row, since a recycled view is the same object across binds; the
      /// map keeps every button view it has seen.
      /// </summary>
      void SetClick(View view, EventHandler handler)
      {
         if (_clicks.TryGetValue(view, out var old))
         {
            view.Click -= old;
         }
         _clicks[view] = handler;
         view.Click += handler;
      }

      public async void RegisterForTenantPush()
      {
         AppCore.PushLogDB.ResetRefreshTimeout(); //We already wait for the tenant to load before starting navigation
         // The registration runs on a pool thread with the store's notify list; because the method
         // is async void, callers cannot await it or observe when it finishes.
         await Task.Run(() => GcmService.RegisterAzure(_ctx, AppCore.TenantDB.NotifyList()));
      }

      public void AnimateBtn(ValueAnimator animator, ImageView imageView)
      {
         // The row's buttons share one animator, so the last tap's Update handler is removed
         // first and only the tapped button fades.
         animator.RemoveAllUpdateListeners();
         animator.Start();
         animator.Update += (object obj_sender, ValueAnimator.AnimatorUpdateEventArgs evt) =>
         {
            int value = (int)evt.Animation.AnimatedValue;
            // Alpha is the animated value over 100, so 40 gives 0.4; nothing here restores the
            // button's alpha after the animation ends.
            imageView.Alpha = value / 100f;
         };
      }

   }
}
