/*
 * Feeds a list view with tenant rows. Each row shows the tenant's name and its stored icon file,
 * or a fallback launcher icon. The constructor seeds the list with a master tenant built by the
 * tenant store. The reset, clear and add methods change the list under a lock and then notify the
 * view to redraw. PositionForId maps a tenant id back to its row.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android.Activities;
using Bitmap = Android.Graphics.Bitmap;

namespace GaldaLin.TouchApp.Viewer.Android.Adapters
{
   public class TenantAdapter : BaseAdapter<Tenant>
   {
      Activity _ctx;
      const string TAG = "TenantAdapter";

      public TenantAdapter(Activity ctx)
      {
         _ctx = ctx;
         // The master tenant is seeded before any tenants arrive, so it stays at position 0 as
         // later AddTenants calls append after it.
         _tenants.Add(AppCore.TenantDB.ConstructMasterTenant());
      }

      object _lock = new object();
      List<Tenant> _tenants = new List<Tenant>();

      public override int Count
      {
         get { return _tenants.Count; }
      }

      public override Tenant this[int position]
      {
         get { return _tenants[position]; }
      }

      public override long GetItemId(int position)
      {
         // Row ids are tenant ids, which HasStableIds declares steady across data changes.
         return _tenants[position].Id;
      }

      public override bool HasStableIds
      {
         get { return true; }
      }

      public override View GetView(int position, View convertView, ViewGroup parent)
      {
         var view = convertView; // re-use an existing view, if one is available

         if (view == null)
         {
            view = _ctx.LayoutInflater.Inflate(Resource.Layout.tenant_list_row, parent, false);
         }

         Tenant item = this[position];

         TextView nameText = view.FindViewById<TextView>(Resource.Id.txtTenantName);
         nameText.Text = item.Name;

         CheckBox checkCB = view.FindViewById<CheckBox>(Resource.Id.cbApplied);
         // The applied checkbox in the row layout is hidden on every bind in this list.
         checkCB.Visibility = ViewStates.Gone;

         // Without settings or an icon path, OpenImage returns null and the row falls back to the
         // launcher icon.
         Bitmap iconImg = OpenImage(item);
         if (iconImg != null)
         {
            ImageView icon = view.FindViewById<ImageView>(Resource.Id.imgTenant);
            icon.SetImageBitmap(iconImg);
            iconImg.Dispose();
         }
         else
         {
            ImageView icon = view.FindViewById<ImageView>(Resource.Id.imgTenant);
            icon.SetImageResource(Resource.Drawable.bnet_icon_launcher);
         }

          
         return view;
      }

      Bitmap OpenImage(Tenant tenant)
      {
         TenantSettings settings = AppCore.TenantDB.FindSettings(tenant.Id);

         if (settings == null || settings.IconFileLoc == null)
         {
            return null;
         }

         // Decodes the stored icon file path, so the bitmap is read from disk on each bind.
         return BitmapFactory.DecodeFile(settings.IconFileLoc);
      }

      public void AddTenants(IEnumerable<Tenant> tenants)
      {
         lock (_lock)
         {
            _tenants.AddRange(tenants);
         }

         NotifyDataSetChanged();
      }

      public void ResetTenants()
      {
         lock (_lock)
         {
            TraceLog.Info(TAG, "Resetting Tenants");

            _tenants.Clear();
            _tenants.Add(AppCore.TenantDB.ConstructMasterTenant());
            // Rebuilds from the store with the master first, then the non-hidden tenants in
            // ascending DisplayOrder.
            _tenants.AddRange(AppCore.TenantDB.Tenants.Where(t => !t.Hidden).OrderBy(t => t.DisplayOrder));
         }

         NotifyDataSetChanged();
      }

      public void ClearTenants()
      {
         lock (_lock)
         {
            _tenants.Clear();
            _tenants.Add(AppCore.TenantDB.ConstructMasterTenant());
         }

         NotifyDataSetChanged();
      }

      /// <summary>
      /// Unlike ClearTenants, this leaves the list empty with no master row; addMaster can put one
      /// back.
      /// </summary>
      public void ClearAllTenants()
      {
         lock (_lock)
         {
            _tenants.Clear();
         }

         NotifyDataSetChanged();
      }

      public void addMaster()
      {
         lock (_lock)
         {
            _tenants.Add(AppCore.TenantDB.ConstructMasterTenant());
         }

         NotifyDataSetChanged();
      }

      public int PositionForId(int id)
      {
         // Returns -1 when no row has that id, as List.FindIndex does.
         return _tenants.FindIndex(t => t.Id == id);
      }
   }
}
