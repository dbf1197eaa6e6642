/*
 * Runs a portrait-only onboarding tour that shows drawable slides in an ImageSwitcher and moves
 * between them on horizontal flings. OnTouchEvent feeds every touch to a GestureDetector, whose
 * fling events reach OnFlingGesture through a GestureDelegator. The field position indexes _images
 * and drives both the slide shown and the highlighted dot. The first and last slides are blank and
 * carry the welcome and enjoy text in appName. The tour button stores a flag saying the tour was
 * shown, then starts MainActivity and finishes this activity.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Android.Views;
using System.Collections.Generic;
using Android.Views.Animations;
using Android.Support.V7.App;
using Android.Graphics;
using Android.Util;
using GaldaLin.TouchApp.Viewer.Common.Helpers;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// Handling keyboard, orientation and screen-size changes itself means the activity is not
    /// recreated for them, so position and the animations survive.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = (ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize), HardwareAccelerated = false)]
    public class SingleTour : AppCompatActivity, ViewSwitcher.IViewFactory
    {
        Animation		ltorinAnim, ltoroutAnim, rtolinAnim, rtoloutAnim,
						txtrtoloutAnim,txtrtolinAnim,txtltoroutAnim,txtltorinAnim, fastAnim;
		/// <summary>
		/// position starts at 0, the welcome slide. length is the number of indicator dots
		/// UpdateIndicators updates. hgt and wt are the insets used only on the welcome slide.
		/// </summary>
		int 			position, length, hgt, wt;
		string 			welcome, enjoy;
		/// <summary>
		/// Stays false until the first forward fling off slide 0. That first fling uses the zoom
		/// animation, and later ones use the slide-out animation.
		/// </summary>
		bool			slideOneAnim;

		private GestureDelegator _gestureDelegator;
		private const string TAG = "SingleTourActivity";
		private GestureDetector _gestureDetector;
		private List<int> _images;
		private ImageSwitcher imageSwitch;
		private TextView appName;

		public SingleTour()
		{
			// Eight slides, with tour_blank at both ends so the welcome and enjoy text can sit
			// over an empty image. OnCreate may insert a ninth.
			_images = new List<int> {
				Resource.Drawable.tour_blank,
				Resource.Drawable.slide1,
				Resource.Drawable.slide2,
				Resource.Drawable.slide6,
				Resource.Drawable.slide7,
				Resource.Drawable.slide5,
				Resource.Drawable.slide3,
				Resource.Drawable.tour_blank
			};
		}

		protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.myscreenlayout);

            ltoroutAnim = AnimationUtils.LoadAnimation(this, Resource.Animation.back_out_class_demo);
			ltorinAnim = AnimationUtils.LoadAnimation(this, Resource.Animation.back_in_class_demo);
			rtolinAnim = AnimationUtils.LoadAnimation(this, Resource.Animation.next_in_class_demo);
			rtoloutAnim = AnimationUtils.LoadAnimation(this, Resource.Animation.next_out_class_demo);
			txtrtoloutAnim = AnimationUtils.LoadAnimation(this, Resource.Animation.textview_push_left_out);
			txtrtolinAnim = AnimationUtils.LoadAnimation(this, Resource.Animation.textview_push_left_in);
			txtltoroutAnim = AnimationUtils.LoadAnimation(this, Resource.Animation.textview_push_right_out);
			txtltorinAnim = AnimationUtils.LoadAnimation(this, Resource.Animation.textview_push_right_in);
			fastAnim = AnimationUtils.LoadAnimation(this, Resource.Animation.zoomin);

            appName = FindViewById<TextView> (Resource.Id.appName);
			Button btnTour = FindViewById<Button> (Resource.Id.btnTour);
			imageSwitch = FindViewById<ImageSwitcher> (Resource.Id.imgSwitcher);
			ImageButton switchButton = FindViewById<ImageButton> (Resource.Id.chtntchngBttn);
			// The factory must be set before SetImageResource, because the switcher builds its
			// child views through MakeView.
			imageSwitch.SetFactory (this);
			imageSwitch.SetImageResource (_images [position]);
			_gestureDelegator = new GestureDelegator ();
			_gestureDelegator.FlingEvent += OnFlingGesture;
			_gestureDetector = new GestureDetector (this, _gestureDelegator);
			DisplayMetrics met = Resources.DisplayMetrics;
            // Example: a 1920×1080 display gives hgt = (1920 − 153) / 8 = 220 and wt = (1080 − 40)
            // / 4 = 260, which inset the first slide.
            hgt =    (met.HeightPixels - 153) / 8;
			wt = (met.WidthPixels - 40) / 4;
            imageSwitch.SetPadding(wt, hgt, wt, hgt);

            // A bottom padding of half the screen height keeps the welcome text in the upper half.
            appName.SetPadding(0, 0, 0, met.HeightPixels/2);

            if (AppCore.IsMulti && AppCore.CurrentAppInfo.ShowChooseTenant)
            {
                // With the tenant chooser, length uses all 9 ids and slide4 goes in at index 4,
                // giving 9 slides. Otherwise there are 8 dots for 8 slides, so each slide index
                // has one entry.
                length = _indicatorId.Length;
                switchButton.Visibility = ViewStates.Visible;
                _images.Insert (4, Resource.Drawable.slide4);
			}
			else
			{
                length = _indicatorId.Length - 1;
			}
				
			if (AppCore.IsMulti && AppCore.TenantDB.CurrentTenant != null)
			{
				welcome = string.Format("Welcome to {0}.", AppCore.TenantDB.CurrentTenant.Name);
				enjoy = string.Format("Enjoy {0}.", AppCore.TenantDB.CurrentTenant.Name);
				appName.Text = welcome;
			}
			else
			{
				// Without a current tenant, the installed application's label is used in the
				// texts.
				var packageInfo = PackageManager.GetApplicationInfo(PackageName, 0);
				var applicationName = PackageManager.GetApplicationLabel(packageInfo);
				welcome = string.Format("Welcome to {0}", applicationName);
				enjoy = string.Format("Enjoy {0}", applicationName);
				appName.Text = welcome;
			}

			btnTour.Click += (object sender, EventArgs e) => {
                // Commit writes the flag synchronously before MainActivity starts. ClearTop and
                // Finish keep the tour off the back stack.
                PersistentLayer.Instance.Edit().PutBool("tour_shown", true).Commit();
                Intent mainIntent = new Intent(this, typeof(MainActivity));
                mainIntent.AddFlags(ActivityFlags.ClearTop);
				StartActivity (mainIntent);
                this.Finish();
			};
		}

		/// <summary>
		/// The ninth id is the tenant-switch button, reached only when length is 9.
		/// </summary>
		static readonly int[] _indicatorId = { Resource.Id.indicator0, Resource.Id.indicator1, Resource.Id.indicator2, Resource.Id.indicator3, Resource.Id.indicator4, Resource.Id.indicator5, Resource.Id.indicator6, Resource.Id.indicator7, Resource.Id.chtntchngBttn };
			
		protected override void OnStart ()
		{
			base.OnStart ();
		}

		/// <summary>
		/// The fields are released here; UpdateIndicators checks imageSwitch for null so a late
		/// fling does nothing.
		/// </summary>
		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			imageSwitch = null;
			_gestureDelegator = null;
			_gestureDetector = null;
			ltorinAnim = null;
			ltoroutAnim = null;
			txtltorinAnim = null;
			txtltoroutAnim = null;
			txtrtolinAnim = null;
			txtrtoloutAnim = null;
			rtolinAnim = null;
			rtoloutAnim = null;
			fastAnim = null;
			appName = null;
			_images = null;
		}
			
		private void UpdateIndicators()
		{
			// Skips updates after OnDestroy or while the activity is finishing.
			if (imageSwitch == null || IsFinishing) {	
				return;
			}
			for (int i = 0; i < length; i++)
			{
				var imgView = FindViewById<ImageButton> (_indicatorId [i]);
				if (i == position)
				{
					imgView.SetImageResource(Resource.Drawable.dot_active);
				}
				else
				{
					imgView.SetImageResource(Resource.Drawable.dot_inactive);
				}
			}
		}

		public override bool OnTouchEvent (MotionEvent e)
		{
			// Touches the detector does not consume fall through to the activity's default
			// handling.
			if (_gestureDetector.OnTouchEvent (e))
				return true;
			else
				return base.OnTouchEvent (e);
		}


		public void updateImage(){
			imageSwitch.SetImageResource (_images [position]);
		}

		public void OnFlingGesture (object sender, GestureDetector.FlingEventArgs e)
		{
			// E1 is where the fling started and E2 where it ended. Start x 600 and end x 200 give
			// 400 > 0, a leftward swipe, which moves forward. Any result ≤ 0 moves back, and
			// vertical motion is ignored.
			if(e.E1.GetX() - e.E2.GetX() > 0)
			{ 
				// A forward fling on the last slide does nothing.
				if(position != _images.Count - 1) { 
                    // Leaving the welcome slide hides the text and removes the inset padding.
                    if (position == 0)
                    {
                        if (slideOneAnim)
                        {
                            imageSwitch.OutAnimation = rtoloutAnim;
                        }
                        else
                        {
                            imageSwitch.OutAnimation = fastAnim;
                            slideOneAnim = true;
                        }
                        imageSwitch.InAnimation = txtrtolinAnim;
                        appName.StartAnimation(txtrtoloutAnim);
                        appName.Visibility = ViewStates.Gone;
                        imageSwitch.SetPadding(0, 0, 0, 0);
                    }
                    else if(position == _images.Count - 2)
                    {   
                        rtolinAnim.FillAfter = true;
                        imageSwitch.InAnimation = rtolinAnim;
						imageSwitch.OutAnimation = txtrtoloutAnim;
						appName.StartAnimation(txtrtolinAnim);
						appName.Visibility = ViewStates.Visible;
						appName.Text = enjoy;
                    }
                    else 
                    {
                        imageSwitch.InAnimation = txtrtolinAnim;
                        imageSwitch.OutAnimation = txtrtoloutAnim;
                        imageSwitch.SetPadding(0, 0, 0, 0);
                    }
                    
					// position changes only after the animations are set, so updateImage plays
					// them.
					position++;
					updateImage ();
					UpdateIndicators ();
				}
			}
			else
			{
				// A backward fling on the first slide does nothing.
				if(position != 0) { 
					// Leaving the last slide hides the enjoy text again.
					if(position == _images.Count - 1)
					{   
						imageSwitch.InAnimation = txtltorinAnim;
						imageSwitch.OutAnimation = ltoroutAnim;
						appName.StartAnimation(txtltoroutAnim);
						appName.Visibility = ViewStates.Gone;
                        imageSwitch.SetPadding(0, 0, 0, 0);
                    }
					else if(position == 1)
					{   
						ltorinAnim.FillAfter = true;
						imageSwitch.InAnimation = ltorinAnim;
						imageSwitch.OutAnimation = txtltoroutAnim;
						appName.StartAnimation(txtltorinAnim);
						appName.Visibility = ViewStates.Visible;
						appName.Text = welcome;
						// Back on the welcome slide, the inset comes back.
						imageSwitch.SetPadding(wt, hgt, wt, hgt);
                    }
					else
					{
						imageSwitch.InAnimation = txtltorinAnim;
						imageSwitch.OutAnimation = txtltoroutAnim;
						imageSwitch.SetPadding(0, 0, 0, 0);
                    }
                    
					position--;
					updateImage ();
					UpdateIndicators ();

				}

			}
		}

		  /// <summary>
		  /// The ImageSwitcher calls this for each child view it needs; each child is an ImageView
		  /// filling the switcher.
		  /// </summary>
		  public View MakeView () {
				var imageView = new ImageView (this);
      			imageView.LayoutParameters = new FrameLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
				return imageView;
		    }
	}
}
