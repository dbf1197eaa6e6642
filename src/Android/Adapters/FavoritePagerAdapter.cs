/*
 * Supplies the fragments for a tabbed pager. Position 0 shows the app screen tab and position 1
 * shows the shared-app tab, and each is built with the hosting activity.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android.Adapters;
using Fragment = Android.Support.V4.App.Fragment;
using FragmentManager = Android.Support.V4.App.FragmentManager;

namespace GaldaLin.TouchApp.Viewer.Android.Adapters
{
   public class FavoritePagerAdapter : FragmentStatePagerAdapter
   {
      int mNumOfTabs;
      Activity mCtx;

      public FavoritePagerAdapter(FragmentManager fm, int NumOfTabs, Activity ctx) : base(fm)
      {
         mNumOfTabs = NumOfTabs;
         mCtx = ctx;
      }

      public override int Count
      {
         get { return mNumOfTabs; }
      }

      /// <summary>
      /// Each call makes a new fragment; the FragmentStatePagerAdapter base saves and restores page
      /// state across rebuilds.
      /// </summary>
      public override Fragment GetItem(int position)
      {
         switch (position)
         {
            case 0:
               return new TabAppScreen(mCtx);
            case 1:
               return new TabSharedApp(mCtx);
            default:
               return null;
         }
      }
   }
}
