using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Graphics;
using Android.Support.V4.Content;
using Android.Support.V4.App;

using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Net;
using Android.Animation;

using AlertDialog = Android.Support.V7.App.AlertDialog;
using Toolbar = Android.Support.V7.Widget.Toolbar;
using Fragment = Android.App.Fragment;

namespace GaldaLin.TouchApp.Viewer.Android
{
    [Activity(Icon = "@drawable/icon", MainLauncher = false, 
              ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden), 
              LaunchMode = LaunchMode.SingleTask, HardwareAccelerated = true)]
    public class MainActivity: AppCompatActivity, IDownloadListener, IConnectivityListener, View.IOnTouchListener, IGDAppPolicyListener
    {
        private const string TAG = "MainActivity";
        private WebView htmlView;
        private FooterView footerView;
        private TextView htmlStatus;
        private ProgressBar loadingSpinner;
        private ConnectivityReceiver connReceiver;
        private ImageView refreshPullDown;
        private ProgressBar webProgress;
        private global::Android.Views.IMenuItem menuFavorites;
        private GeoLocPromptFragment geoFrag;
        private ErrorPromptFragment errorFrag;
        private CancellationTokenSource cts;

		public string sFooterUrl;

		private string sHomeUrl = String.Empty;
		private bool hadLoadError = false;
		private bool showingSplash = true;
        protected bool mIsOnline;
		readonly object _lock = new object();
        private DelegatingWebChromeClient chromeClient;
		private DelegatingWebViewClient webViewClient;
		private FooterWebViewClient footerWebViewClient;
		private bool pleaseRefresh = false;
        private float? htmlScrollOffset;
		private float _pullLimit, _pullLimitThreshold;
        private float _pullDownTouchArea;
		private float _pullHeaderLimit;

        private string _pageTitle = null;
        private string _pageURL = null;
        private bool _webViewLoading = false;

        // Hide settings panel
        private const int SETTINGS_HIDE_DELAY_MS = 3000;
        private CancellationTokenSource _cancelHideSettings;

        // Gesture detection
        public LinearLayout settingsLayout;
        private float _minFlingPixels;

		// UI Visibile Animation
		private ObjectAnimator htmlViewAnimator;
		private ObjectAnimator htmlViewAnimatorReverse;

        const int FILECHOOSER_RESULTCODE_API_21 = 5;
        const int FILECHOOSER_RESULTCODE_API_16 = 4;
        const int PERMISSION_REQUESTCODE_GEO = 1;

        IValueCallback mUploadMessage;
        global::Android.Net.Uri mCapturedImageURI;

        // Favorites id is used to pass favorite id 
        // (which of them user select)
        private int _favId = 0;

        // Toolbar
        private Toolbar _toolBar;

        // Gesture
        private GestureDetector _gestureDetector;
        private GestureDelegator _gestureDelegator;

        /// <summary>
        /// Order matters here: the splash timer starts first, the pull and fling limits are taken
        /// from the screen size before any touch arrives, and SetupWebview must create the clients
        /// before ConnectivityReceiver and LoadFooter use them.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate (bundle);
            SetContentView (Resource.Layout.Main);

            showingSplash = true;
	        queHideSplash();

            htmlView = FindViewById<WebView>(Resource.Id.TouchWebView);
			footerView = FindViewById<FooterView>(Resource.Id.footer);
            htmlStatus = FindViewById<TextView>(Resource.Id.TextViewStatus);
            loadingSpinner = FindViewById<ProgressBar>(Resource.Id.LoadingSpinner);
            webProgress = FindViewById<ProgressBar>(Resource.Id.WebProgress);
            settingsLayout = FindViewById<LinearLayout>(Resource.Id.layoutSettings);
            refreshPullDown = FindViewById<ImageView>(Resource.Id.refreshView);

            // Calculate  _pullLimits for gesture detection
            _pullLimit = Resources.DisplayMetrics.HeightPixels * 0.35f;
            _pullHeaderLimit = Resources.DisplayMetrics.HeightPixels * 0.30f;
            _pullLimitThreshold = Resources.DisplayMetrics.HeightPixels * 0.04f;
            _pullDownTouchArea = Resources.DisplayMetrics.HeightPixels * 0.2f;
            _minFlingPixels = (int)Resources.DisplayMetrics.DensityDpi * 3.5f;
                
            // The footer's too-high limit is 20% of the screen height in dp; for example 1920 ×
            // 0.2 / 3.0 = 128 dp.
            footerView.Footer_Too_High_DP = (int)((Resources.DisplayMetrics.HeightPixels * 0.20f) / Resources.DisplayMetrics.Density);

            //Toolbar will now take on default Action Bar characteristics
            _toolBar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(_toolBar);

            // Get rid of title, Toolbar inherits ActionBar 
            SupportActionBar.Title = String.Empty;
            SupportActionBar.SetIcon(Resources.GetDrawable(Resource.Drawable.actionbar_icon));

            _gestureDelegator = new GestureDelegator();
            _gestureDelegator.ScrollEvent += OnScrollGesture;
            _gestureDelegator.FlingEvent += OnFlingGesture;
            _gestureDetector = new GestureDetector(this, _gestureDelegator);
            QueueHideSettings();

			// Track Touch Event Everywhere
			htmlView.SetOnTouchListener(this);

			// Without app info nothing else can be configured, so setup stops after the blocking
			// dialog.
			if (AppCore.CurrentAppInfo == null) {
                var cantLoad = new AlertDialog.Builder (this);
                cantLoad.SetTitle ("Critical Error")
		            .SetMessage ("Could not read appinfo.xml file.")
		            .SetCancelable (false)
		            .Show ();

				TraceLog.Error(TAG, "Could not read appinfo.xml file. Check the built apk for an appinfo.xml in the Assets folder");
				return;
			}

            var cm = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            var networkInfo = cm.ActiveNetworkInfo;

            if (networkInfo != null) {
                mIsOnline = networkInfo.IsConnectedOrConnecting;
            }
            else {
                mIsOnline = false;
            }

			loadSplash();
			SetupWebview();
            AskForLocationPermission();

            connReceiver = new ConnectivityReceiver(mIsOnline, 
                                                    this, webViewClient, footerWebViewClient);

			// Setup self generated intent
			if (!HandlePushIntent(Intent)) {
				htmlView.LoadUrl(sHomeUrl);
			}

            LoadFooter();

            // Make sure we try to register for gcm on new activity creation also
            // if this fails then we'll try again later
            try {
                // A failed GCM registration is only logged here, and registration is tried again
                // on later activity creations.
                await GcmService.RegisterGCMAsync(this);
            } catch (Exception ex) {
                TraceLog.Unexpected(TAG, ex, "OnCreate");
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Menu.Main_Menu, menu);
            menuFavorites = menu.FindItem(Resource.Id.save_favorites);

            InitializeFavoritesMenu();

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item != null) {
                switch (item.ItemId) {
                    case Resource.Id.menu_refresh:
                        // Refresh WebView page
                        ReloadPage();
                        break;

                    case Resource.Id.menu_settings:
                        StartActivity(typeof (SettingsActivity));
                        break;

                    // While a page loads, the title and URL are empty, so the save action is
                    // ignored.
                    case Resource.Id.save_favorites:
                        // Ignore if web view currently loading
                        if (_webViewLoading)
                        {
                            return false;
                        }

                        // Show favorites if current page already in DB
                        if (AppCore.FavoriteDB.IsExists(_pageURL)) {
                            StartFavoritesActivity();
                        }
                        else if (!String.IsNullOrEmpty(_pageTitle)) {
                            // Save favorites (current web view url and title)
                            SaveFavorites();
                        } 
                        // Else get page title from HTML source and save as favorite
                        else if (!String.IsNullOrEmpty(_pageURL)) {
                            // Save with getting title
                            SaveWithTitle();
                        }

                        break;
                }
            }

            return base.OnOptionsItemSelected(item);
        }

        private void StartFavoritesActivity()
        {
            Intent intent = new Intent(this, typeof(FavoriteDetailsActivity));
                    
            // Send favorite url to the detail activity
            intent.PutExtra("FavoriteUrl", _pageURL);
                    
            StartActivity(intent);
        }

        /// <summary>
        /// In multi-tenant apps a missing current tenant is stored as tenant 0, while single apps
        /// store null.
        /// </summary>
        private void SaveFavorites()
        {
            int? tenantId = null;
            if (AppCore.IsMulti) {
                tenantId = 0;
                Tenant tenant = AppCore.TenantDB.CurrentTenant;
                if (tenant != null)
                    tenantId = tenant.Id;
            }

            // Save to the DB
            if (AppCore.FavoriteDB.AddFavorite(new Favorite() {
                    Name = _pageTitle,
                    Url = _pageURL,
                    IsSharedApp = false,
                    AppId = AppCore.CurrentAppInfo.AppId,
                    TenantId = tenantId
            })) {
                // Show toast
                var message = string.Format("{0} added to favorites.", _pageTitle);

                menuFavorites.SetIcon(Resource.Drawable.ic_favorites_yes);
                        
                // Show toast message
                var toast = Toast.MakeText(this, message, ToastLength.Short);

                toast.SetGravity(GravityFlags.Right | GravityFlags.Top, 0, _toolBar.Height);
                toast.Show();

            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            this.Intent = intent;
            base.OnNewIntent(intent);

            // A disabled app redirects to DisabledAppActivity and no intent data is processed.
            if (this.IsFinishing || HandleDisabled())
                return;
            
            HandlePushIntent(intent);

            // Get favorite id for loading other favorite urls
            _favId = this.Intent.GetIntExtra("FavId", 0);

            // Clearing _pageURL keeps the favorites menu from acting on the old page until the
            // favorite has loaded.
            if (_favId != 0) {
                
                // set this variable empty so can preven Favorite save menu (reset to NO icon)
                _pageURL = String.Empty;

                htmlView.LoadUrl(AppCore.FavoriteDB.FindFavorite(_favId).Url);
            }
        }

        /// <summary>
        /// A fresh cancellation source is created for each visible period and cancelled in OnStop,
        /// which stops cache updates while the activity is in the background.
        /// </summary>
        protected override async void OnStart()
        {
            base.OnStart();

            // Without app info, OnCreate stopped at the blocking dialog and there is nothing to start.
            if (AppCore.CurrentAppInfo == null)
                return;

            // Track Splash View
            AppCore.Analytics.SendScreenView("Main");

            SetupCancelSource();

            // Show status bar right away if offline at first run
            if (!mIsOnline && AppCore.CurrentAppInfo.AppType == 1) {
                showStatusbar (Resource.String.status_netrequired);
            } else {
                hideStatusbar();
            }

            // Start TourActivity if it exists OR check if any app info update available
            if ( (!PersistentLayer.Instance.GetBool("tour_shown", false)) && AppCore.CurrentAppInfo.ShowTourOnStart) 
            {
                StartActivity(typeof(SingleTour));
                
            }

            InitializeFavoritesMenu();

            // Check for App info updates
            try {

                // The app info refresh may disable the app, and in that case HandleDisabled
                // finishes this activity.
                await DisabledAppActivity.UpdateAppInfo(this);

                if (HandleDisabled()) {
                    return;
                }

            } catch (Exception e) {
                TraceLog.Unexpected(TAG, e, "OnStart");
            }
        }

        /// <summary>
        /// The connectivity state is read again on resume because broadcasts are not received while
        /// the receiver is unregistered in OnPause.
        /// </summary>
        protected async override void OnResume()
        {
            base.OnResume();

            if (AppCore.CurrentAppInfo == null)
                return;

            if (connReceiver != null) {
				// Custom post resume experimentation (sucks!)
				bool isAvailable = false;
				var cm = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
				var networkInfo = cm.ActiveNetworkInfo;
				if (networkInfo != null) {
					isAvailable = networkInfo.IsConnectedOrConnecting;
				}
				connReceiver.SetNetworkAvailability(isAvailable);
				connReceiver.RegisterSelf(this);
            }

            htmlView.OnResume();
            htmlView.ResumeTimers();

            // Reload current footer and page only if it was requested from SettingsActivity
            if (PersistentLayer.Instance.GetBool( "KEY_WEBVIEW_REFRESH", false )) {
                PersistentLayer.Instance.Edit().PutBool("KEY_WEBVIEW_REFRESH", false).Commit();
                LoadFooter();
                htmlView.Reload();
            }

            // Check intent service to obtain push log data 
            // (push log will check the setting options)
            await LoadPushLog();
        }

        protected override void OnPause() {
            base.OnPause();

            if (connReceiver != null) {
                connReceiver.UnregisterSelf(this);
            }

            if (htmlView != null) {
                htmlView.OnPause();
                htmlView.PauseTimers();
            }
        }

        protected override void OnStop() {
            base.OnStop();

            RemoveCancelSource();

            // A fullscreen video view is dismissed when the activity stops.
            if (chromeClient?.IsCustomViewShowing == true) {
                chromeClient.OnHideCustomView();
            }
        }

        protected override void OnDestroy() {
            base.OnDestroy();

            CancelHideSettings();

            _gestureDelegator = null;
            _gestureDetector = null;

            htmlView.SetWebChromeClient(null);
            htmlView.SetWebViewClient(null);
            htmlView.SetOnTouchListener(null);
            htmlView.SetDownloadListener(null);
			footerView.SetWebViewClient(null);

			chromeClient = null;
			webViewClient = null;
			connReceiver = null;
            htmlView = null;
            loadingSpinner = null;
            htmlStatus = null;
			footerView = null;
			footerWebViewClient = null;
            htmlStatus = null;
            settingsLayout = null;
            refreshPullDown = null;
            webProgress = null;
            geoFrag = null;
        }

        /// <summary>
        /// An error state, a fullscreen video or the page history each take precedence over leaving
        /// the activity.
        /// </summary>
        public override void OnBackPressed() {
			// Let the error view take precendence
            if (errorFrag != null) {
                // We're in an error state, we can't go back in
                // the stack anyways, so just go back to the app
                if (!htmlView.CanGoBack()) {
                    base.OnBackPressed();
                }
                else {
                    htmlView.GoBack();
                    hadLoadError = false;
                }
            }
            else if (chromeClient.IsCustomViewShowing) {
                chromeClient.OnHideCustomView();
            }
            else if(!htmlView.CanGoBack()) {
                base.OnBackPressed();
            }
            else {
                htmlView.GoBack();
            }
        }


		/// <summary>
		/// Receives results from both file chooser variants and from any other activity started for
		/// a result. For uploads the pending callback must always be answered once and then
		/// cleared, or the web view will not offer the file picker again.
		/// </summary>
		protected override void OnActivityResult(int requestCode, global::Android.App.Result resultCode, Intent data)
        {
            if (this.IsFinishing || HandleDisabled())
                return;

            if (requestCode == FILECHOOSER_RESULTCODE_API_16 || requestCode == FILECHOOSER_RESULTCODE_API_21) {
                var is21plus = requestCode == FILECHOOSER_RESULTCODE_API_21;

                if (null == mUploadMessage) {
                    return;
                }

                Java.Lang.Object receiveData;
                // A cancelled picker reports null to the web view, which it reads as "no file
                // chosen".
                if (resultCode != Result.Ok) {
                    receiveData = null;
                }
                else if (data == null) {
                    if (is21plus) {
                        receiveData = new global::Android.Net.Uri[] { mCapturedImageURI };
                    } else {
                        receiveData = mCapturedImageURI;
                    }
                    mCapturedImageURI = null;
                }
                else {
                    if (is21plus) {
                        receiveData = WebChromeClient.FileChooserParams.ParseResult((int)resultCode, data);
                    } else {
                        receiveData = data.Data;
                    }
                }

                mUploadMessage.OnReceiveValue(receiveData);
                mUploadMessage = null;
			}
            else if (resultCode == Result.Ok) {
                var url = data.GetStringExtra("url");
                if (!String.IsNullOrEmpty(url)) {
                    LoadUrl(url);
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [global::Android.Runtime.GeneratedEnum] global::Android.Content.PM.Permission[] grantResults) {
            switch (requestCode) {
                
                case PERMISSION_REQUESTCODE_GEO:
                    return;
                
                default:
                    TraceLog.Info (TAG, "Ignoring Unknown Permission Request Code:{0}", requestCode);
                    break;
            }
        }

        private bool HandleDisabled() {
            if (AppCore.IsDisabled) {
                var i = new Intent (this, typeof(DisabledAppActivity));
                i.AddFlags (ActivityFlags.NoUserAction);
                StartActivity (i);
                Finish ();
                return true;
            }
            return false;
        }

		/// <summary>
		/// The footer stays hidden until its page finishes loading. An empty footer URL means the
		/// app has no footer.
		/// </summary>
		private void LoadFooter()
        {
            var strBaseUrl = AppCore.CurrentAppInfo.FooterBaseUri;

	        if (AppCore.IsMulti) { 
	            Tenant tenant = AppCore.TenantDB.CurrentTenant;
	            if (tenant != null && tenant.Id != 0 && tenant.FooterUrl != null) {
	                strBaseUrl = tenant.FooterUrl;
	            }
	        }
	        TraceLog.Debug (TAG, "Loading Footer {0}", strBaseUrl);
            /* Hide the footer by defauult, if everything worked out, we'll show it later when its fully loaded */
            footerView.Visibility = ViewStates.Gone;
	        if (String.IsNullOrEmpty (strBaseUrl)) {
				footerView.Visibility = ViewStates.Gone;
	            return;
	        }
            // IsLoaded is reset before loading so the counter script does not run against a page
            // that is only half loaded.
            footerWebViewClient.IsLoaded = false;
	        footerView.LoadUrl(strBaseUrl);
	    }

        public void OnFooterError(object sender, WebViewErrorEventArgs args)
        {
            TraceLog.Warn(TAG, "Error loading footer, hiding");

            // Hide footer since it isn't loading
            footerView.Visibility = ViewStates.Gone;
        }

        public async void OnFooterPageLoaded(object sender, WebViewLoadedEventArgs args)
        {
            TraceLog.Debug (TAG, "Footer loaded");

            // Let the footer show right away
            // This origonally was an animation to slide up from bottom of the screen to the top,
            // but now it just shows
            footerView.Visibility = ViewStates.Visible;
			var pushTask = LoadPushLog();

			if (mIsOnline && args.CacheRequest != null && args.CacheRequest.Count > 0) {
				await UpdateCache(args.CacheRequest);
			}

			await pushTask;
        }

        /// <summary>
        /// The push log refresh covers the last 30 days. Errors are logged and the count from local
        /// data is still shown.
        /// </summary>
        public async Task LoadPushLog()
        {
            IPushLogDB pLog = AppCore.PushLogDB;

            // Pushlog could error from non-existent server instances, just catch the error and skip pushes
            if (mIsOnline) {
                try {
                    // Refresh only data for last 30 days
                    await pLog.RefreshDataAsync(30);
                }catch (AggregateException ae) {
                    TraceLog.Error(TAG, "Exception Getting PushLog data: {0} {1}", ae.GetBaseException().GetType().Name, ae.GetBaseException().Message);
                } catch (System.Net.WebException e) {
                    TraceLog.Warn(TAG, "{0} while refreshing push log data - {1}", e.GetType().Name, e.Message);
                } catch (Exception e) {
                    TraceLog.Error (TAG, "Exception Getting PushLog data: {0} {1}", e.GetType ().Name, e.Message);
                }
            }

            // MainActivity maybe destroyed, so cehck it before execute js commands
            if (!this.IsFinishing && footerWebViewClient.IsLoaded) {
                int iLogCount = pLog.GetNewLogCount ();

				var sdkInt = Build.VERSION.SdkInt;
				// Before KitKat, EvaluateJavascript is not available, so the call goes through a
				// javascript: URL instead.
				if (sdkInt < BuildVersionCodes.Kitkat) {
                    footerView.LoadUrl(String.Format("javascript:showCounter('{0}')", iLogCount));
				} else {
                    footerView.EvaluateJavascript(String.Format ("showCounter('{0}')", iLogCount), null);
				}
            }
        }

		/// <summary>
		/// Touch listener on the main web view. It records where a pull from the top of the page
		/// started, clears the pull-down refresh state when the finger lifts, and passes every
		/// event to the gesture detector.
		/// </summary>
		public bool OnTouch (View v, MotionEvent e)
        {
			switch (e.Action) {
				case MotionEventActions.Move:
                    float yMove = e.GetY();
                    // The pull origin is captured only once per gesture, only when the page is
                    // scrolled to the very top, and only when the touch is in the top 20% of the
                    // screen (_pullDownTouchArea).
                    if (htmlScrollOffset == null &&
                        htmlView.ScrollY == 0 &&
                        yMove < _pullDownTouchArea) {
                        htmlScrollOffset = yMove;
                    }
					break;
				case MotionEventActions.Up:
					refreshPullDown.Alpha = 0.0f;
					if (pleaseRefresh) {
						pleaseRefresh = false;
					}
                    // Lifting a finger restarts the 3-second auto-hide timer for the settings
                    // panel, so the panel stays up while the user interacts.
                    QueueHideSettings();
                    htmlScrollOffset = null;
					break;
			}
            // Returning false lets the web view handle the touch itself, so page scrolling and
            // taps keep working.
            return _gestureDetector.OnTouchEvent(e) || base.OnTouchEvent (e);
        }

        /// <summary>
        /// A downward fling that starts in the top 30% of the screen shows the settings panel. An
        /// upward fling anywhere hides it. _minFlingPixels scales with the density, for example 3.5
        /// × 480 dpi = 1680 px/s.
        /// </summary>
        void OnFlingGesture (object sender, GestureDetector.FlingEventArgs e) {
            if (e.VelocityY > _minFlingPixels && e.E1.RawY < _pullHeaderLimit) {
                // User is flinging down in top area. Show settings drawer
				if (settingsLayout.Visibility != ViewStates.Visible) {
					SlideHtmlView(true);
				}						
                settingsLayout.Visibility = ViewStates.Visible;
                QueueHideSettings();
            }
            else if (e.VelocityY < -_minFlingPixels) {
                // User is flinging up anywhere. Hide settings drawer
				if (htmlView.TranslationY > 0.0f)
					SlideHtmlView(false);
                
                settingsLayout.Visibility = ViewStates.Gone;
                CancelHideSettings();
            }
        }

        void OnScrollGesture (object sender, GestureDetector.ScrollEventArgs e) {
        }

        void CancelHideSettings() {
            lock (_lock) {
                if (_cancelHideSettings != null) {
                    _cancelHideSettings.Cancel();
                    _cancelHideSettings.Dispose();
                    _cancelHideSettings = null;
                }
            }
        }

        /// <summary>
        /// Restarts the auto-hide timer for the settings panel. Any earlier pending hide is
        /// cancelled first, so only the latest request can fire.
        /// </summary>
        void QueueHideSettings () {
            CancellationToken token;
            // _lock guards _cancelHideSettings against concurrent cancel and create calls.
            // CancelHideSettings takes the same lock again, which is allowed because Monitor locks
            // are reentrant.
            lock (_lock) {
                // settingsLayout is null after OnDestroy, and the early return keeps timers from
                // being queued on a dead activity.
                if (settingsLayout == null)
                    return;

                CancelHideSettings();
                _cancelHideSettings = new CancellationTokenSource();
                token = _cancelHideSettings.Token;
            }
            // OnlyOnRanToCompletion together with the token means a cancelled delay never runs the
            // hide step. The null checks guard against OnDestroy running while the delay is
            // pending.
            Task.Delay(SETTINGS_HIDE_DELAY_MS, token).ContinueWith(
                t => {
                    if (settingsLayout == null)
                        return;

                    // The continuation can run off the UI thread, so view changes are posted to
                    // it.
                    RunOnUiThread(() => {
                        if (settingsLayout == null)
                            return;
                        // While an error fragment is visible the panel is kept on screen, so the
                        // user can still reach refresh and settings.
                        if (errorFrag != null && errorFrag.IsVisible)
                            return;

                        settingsLayout.Visibility = ViewStates.Gone;
						if (htmlView.TranslationY > 0.0f)
							SlideHtmlView(false);
                    });
                },
                token,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Current
            );
        }


		/// <summary>
		/// The animators are built lazily on first use because settingsLayout.Height is zero until
		/// layout has run. The height is captured once, so a later change in panel height is not
		/// reflected.
		/// </summary>
		private void SlideHtmlView(bool GoToVisible) {
			if (htmlViewAnimator == null || htmlViewAnimatorReverse == null) {
				int height = settingsLayout.Height;
				// Animates the page down by the panel's height (0 → height), and the reverse
				// animator brings it back to 0, both over 400 ms.
				htmlViewAnimator = ObjectAnimator.OfFloat (htmlView, "translationY", new float[]{0.0f, height});
				htmlViewAnimatorReverse = ObjectAnimator.OfFloat (htmlView, "translationY", new float[]{height, 0.0f});

				htmlViewAnimator.SetDuration (400);
				htmlViewAnimatorReverse.SetDuration (400);
			}

			if (GoToVisible) {
				htmlViewAnimator.Start ();
			} else {
				htmlViewAnimatorReverse.Start ();
			}
		}

        void RefreshIconPress (object sender, EventArgs e) {
            ReloadPage();
        }

        /// <summary>
        /// showRational=false is used after the rationale dialog has been shown, so the request is
        /// made straight away.
        /// </summary>
        private void AskForLocationPermission(bool showRational = true) {

            if (this.IsFinishing) {
                return;
            }

            if ((ContextCompat.CheckSelfPermission (this, global::Android.Manifest.Permission.AccessCoarseLocation) == (int)Permission.Granted &&
                 ContextCompat.CheckSelfPermission (this, global::Android.Manifest.Permission.AccessFineLocation) == (int)Permission.Granted))
            {
                // Already have permissions, we are done
                return;
            }

            if (showRational) {
                // Check to see if we need to show a permission rationale
	            if (ActivityCompat.ShouldShowRequestPermissionRationale(this, global::Android.Manifest.Permission.AccessFineLocation) ||
	                ActivityCompat.ShouldShowRequestPermissionRationale(this, global::Android.Manifest.Permission.AccessCoarseLocation))
	            {
                    // Build an alert and indicate this is needed for localized push
                    var alert = new AlertDialog.Builder(this);
                    alert.SetTitle("Location Permission").SetMessage("If provided, your location may be used for localized notifications. Location is never shared, and only used to check if you are within range of a targeted area.")
                        .SetPositiveButton(global::Android.Resource.String.Ok, (s, e) => {
                            // Ask for permission again, do not ask for rationale nexttime
                            AskForLocationPermission(false);
                        }).SetCancelable(false);
                        alert.Show();

                        // Done
                        return;
	            }
            }

            // Ask for permission, with request code
            ActivityCompat.RequestPermissions (this, new String[]{ global::Android.Manifest.Permission.AccessFineLocation, global::Android.Manifest.Permission.AccessCoarseLocation }, PERMISSION_REQUESTCODE_GEO);
		}

        public void ReloadPage() {
			// Setup flag reset cache
			webViewClient.HardRefresh = true;
            htmlView.Reload();
            hadLoadError = false;

			// Footer must be reinitialize
			LoadFooter ();
        }

        public void GoBack() {
            hadLoadError = false;
            htmlView.GoBack();
        }

        public void LoadUrl( string url ) {
            hadLoadError = false;
            htmlView.LoadUrl( url );
        }

		public void LoadHomePage() {
            var home = String.Empty;
		    home = AppCore.CurrentAppInfo.WebUrl;
		    if (AppCore.IsMulti) {
		        Tenant tenant = AppCore.TenantDB.CurrentTenant;
		        if (tenant != null && !String.IsNullOrWhiteSpace(tenant.Url))
		            home = tenant.Url;
		    }
            LoadUrl( home );
        }

		/// <summary>
		/// Returns true only when the intent's URL was loaded in the main web view. The caller then
		/// skips loading the home page.
		/// </summary>
		private bool HandlePushIntent( Intent intent ) {
			if (intent == null)
				return false;

			var extras = intent.Extras;
			if (extras == null || extras.IsEmpty) {
				return false;
			}

			var url = extras.GetString("url", null);
			if (String.IsNullOrWhiteSpace (url)) {
				return false;
			}
				
			bool external = extras.GetBoolean("exturl", false);
			// The app policy can force push URLs to open inside the app instead of in an external
			// browser.
			if (GDHelper.AppPolicy.DisablePushUrlOpenBrowser) {
				external = false;
			}
			if (external) {
                // We may need client certs to open these links, intercept them locally
                // if we can, and just ignor the push url if so, since we can't open it in
                // the browser of the container anyways
                if (GDHelper.HandleLink(this, url)) {
                    return false;
                }

                //external url, launch intent
				try {
					this.StartActivity (new Intent (Intent.ActionView, global::Android.Net.Uri.Parse (url)));
				} catch (ActivityNotFoundException) {
					TraceLog.Warn (TAG, "Unable to open push url: {0} in a another app", url);
				}
                // Opening the URL in another app still returns false, so the main view falls back
                // to the home page.
                return false;
			} else {
				// reload current page
				LoadUrl(url);
				return true;
			}
		}

		protected void SetupWebview() {
            var appInfo = AppCore.CurrentAppInfo;

            // Handle file downloads using built-in download manager
			htmlView.SetDownloadListener( this );

			// Setup web view client
			htmlView.Settings.JavaScriptEnabled = true;
            htmlView.Settings.SetSupportZoom (appInfo.EnableZoom);
            htmlView.Settings.BuiltInZoomControls = appInfo.EnableZoom;
            htmlView.Settings.DisplayZoomControls = appInfo.EnableZoomUI;
			htmlView.Settings.LoadWithOverviewMode = true;
			htmlView.Settings.UseWideViewPort = true;
            htmlView.Settings.SetSupportMultipleWindows(!GDHelper.AppPolicy.DisableOpenNewWindow);

            // Set user agent if present / valid
            if (!String.IsNullOrWhiteSpace( appInfo.UserAgent )) {
                htmlView.Settings.UserAgentString = appInfo.UserAgent;
            }

            // open data content https://developer.android.com/guide/webapps/webview.html#DOM
            htmlView.Settings.DomStorageEnabled = true;
                        // enable app cache
            htmlView.Settings.SetAppCacheEnabled (true);
            htmlView.Settings.SetAppCachePath (GetDir ("js_appcache", global::Android.Content.FileCreationMode.Private).AbsolutePath);
            // enable database
            htmlView.Settings.DatabaseEnabled = true;
			var sdkInt = Build.VERSION.SdkInt;
			if (sdkInt < BuildVersionCodes.Kitkat)
				htmlView.Settings.DatabasePath = GetDir ("webdb", global::Android.Content.FileCreationMode.Private).AbsolutePath;

			var videoView = FindViewById<FrameLayout>(Resource.Id.videoView);
			chromeClient = new DelegatingWebChromeClient(videoView);
			chromeClient.CustomViewShown += CustomViewShown;
			chromeClient.CustomViewHidden += CustomViewHidden;
            chromeClient.OnCreateWindowCallback = CreateNewWindow;
            chromeClient.OpenFileChooserCallBack = OpenFileChooser;
            chromeClient.OnFileChooserCallBack = ShowFileChooser;
            chromeClient.ProgressChanged += ProgressChanged;

            // Setup geo location
            htmlView.Settings.SetGeolocationEnabled(true);
            htmlView.Settings.SetGeolocationDatabasePath(GetDir("geolocation", global::Android.Content.FileCreationMode.Private).AbsolutePath);
            chromeClient.GeolocationPermissionsShowPrompt = ShowGeolocationPrompt;
            chromeClient.GeolocationPermissionsHidePrompt = HideGeolocationPrompt;

			htmlView.SetWebChromeClient( chromeClient );

			webViewClient = new InterceptingWebClient(mIsOnline);
			sHomeUrl = appInfo.WebUrl;
			if (AppCore.IsMulti) {
				Tenant tenant = AppCore.TenantDB.CurrentTenant;
				if (tenant != null && !String.IsNullOrWhiteSpace(tenant.Url))
					sHomeUrl = tenant.Url;
			}

			switch (appInfo.Orientation) {
			case "landscape":
				RequestedOrientation = global::Android.Content.PM.ScreenOrientation.Landscape;
				break;
			case "portrait":
				RequestedOrientation = global::Android.Content.PM.ScreenOrientation.Portrait;
				break;
			}
			webViewClient.PageStarted += PageStarted;
			webViewClient.PageFinished += PageLoaded;
			webViewClient.ReceivedError += PageError;
			webViewClient.ConnectionNeeded += PageNeedsConnection;
			webViewClient.PageSSLError += PageSSLError;

			htmlView.SetWebViewClient(webViewClient);

			footerView.Settings.JavaScriptEnabled = true;
			footerWebViewClient = new FooterWebViewClient(this);
			footerWebViewClient.IsConnected = mIsOnline;
			footerWebViewClient.PageFinished += OnFooterPageLoaded;
			footerWebViewClient.ReceivedError += OnFooterError;

			footerView.SetWebViewClient(footerWebViewClient);
		}
        protected void CustomViewShown(object client, ViewEventArgs e) {

            // Hide splash right away (not playing bumper)
            hideSplash();

            // Hide HTML view and show the custom view bit
            FindViewById<LinearLayout>(Resource.Id.htmlView).Visibility = ViewStates.Gone;
        }

        void ProgressChanged (object sender, WebViewProgressEventArgs e) {
            // Set web progress bar (loading bar)
            webProgress.Progress = e.NewProgress;

            if (e.NewProgress >= 100) {
                webProgress.Visibility = ViewStates.Gone;
            }
        }

        protected void CustomViewHidden(object client, EventArgs e) {
            // Show HTML view
            FindViewById<LinearLayout>(Resource.Id.htmlView).Visibility = ViewStates.Visible;
        }

        protected void OpenFileChooser (IValueCallback uploadMsg, Java.Lang.String acceptType, Java.Lang.String capture)
        {
            mUploadMessage = uploadMsg;

            Intent i = new Intent (Intent.ActionGetContent);
            i.AddCategory (Intent.CategoryOpenable);
            if (string.IsNullOrEmpty(acceptType?.ToString())) {
                i.SetType("*/*");
            }
            else {
                i.SetType(acceptType.ToString());
            }

            Intent chooser = Intent.CreateChooser(i, "File Chooser");

            try {
                StartActivityForResult(chooser, FILECHOOSER_RESULTCODE_API_16);
			} catch(ActivityNotFoundException ) {
                mUploadMessage = null;

                Toast.MakeText(this, "Cannot Open File Chooser", ToastLength.Long).Show();
                return;
            }
            catch(Exception ) {
                mUploadMessage = null;
                return;
            }
        }

        /// <summary>
        /// Lollipop+ file chooser. Returning false on failure tells the web view that no chooser is
        /// showing.
        /// </summary>
        protected bool ShowFileChooser (WebView webView, IValueCallback filePathCallback, WebChromeClient.FileChooserParams fileChooserParams)
        {
            mUploadMessage = filePathCallback;

            string[] acceptTypes = fileChooserParams.GetAcceptTypes ();

            Intent chooserIntent = Intent.CreateChooser (fileChooserParams.CreateIntent(), "File Chooser");

            try {
                StartActivityForResult (chooserIntent, FILECHOOSER_RESULTCODE_API_21);
            } catch (ActivityNotFoundException) {
                mUploadMessage = null;

                Toast.MakeText (this, "Cannot open file chooser", ToastLength.Long).Show ();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Supplies a fresh WebView to a window.open or target=_blank request. Returning false
        /// refuses the new window.
        /// </summary>
        protected bool CreateNewWindow (global::Android.Webkit.WebView wv, bool isDialog, bool isUserGesture, global::Android.OS.Message resultMsg)
        {
            if (this.IsFinishing)
                return false;

            var vt = resultMsg.Obj as global::Android.Webkit.WebView.WebViewTransport;
            if (vt == null) {
                return false;
            }

            // Same check as native will do, but properly handle it since Android
            // does not check for this like iOS
            if (GDHelper.AppPolicy.DisableOpenNewWindow) {
                TraceLog.Warn(TAG, "CreateNewWindow called but AppPolicy does not allow open in new window, this shouldn't happen");
                Toast.MakeText(this, "Policy blocks opening new window link, try again", ToastLength.Long).Show();
                ((IGDAppPolicyListener)this).OnGDAppPolicyChange(GDHelper.AppPolicy);
                return false;
            }

            // Give a new webview back to this window request
            vt.WebView = new WebView (this);

            // Send it to the client
            resultMsg.SendToTarget();

            // Done
            return true;
        }

        protected void ShowGeolocationPrompt(DelegatingWebChromeClient client, string origin, global::Android.Webkit.GeolocationPermissions.ICallback callback) {
            if (geoFrag != null) {
                TraceLog.Error(TAG, "Geolocation prompt called but fragment still exists... ignoring");
                return;
            }

            geoFrag = GeoLocPromptFragment.NewInstance(origin, callback);
            AddFragment(geoFrag, Resource.Id.errorPromptContainer);
        }
        protected void HideGeolocationPrompt(DelegatingWebChromeClient client) {
            if (geoFrag == null) {
                TraceLog.Warn(TAG, "Hide geolocation prompt called but no fragment exists, ignoring");
                return;
            }
            RemoveFragment(geoFrag);
        }

        /// <summary>
        /// Raised by the main web view client when a page finishes loading. It hides the splash and
        /// spinner, records the title and URL used by the favorites menu, clears the error fragment
        /// only when the load had no error, resets HardRefresh and writes any pending cache entries
        /// while online.
        /// </summary>
        protected async void PageLoaded( object client, WebViewLoadedEventArgs args ) {
			TraceLog.Verbose(TAG, "PageLoaded: {0} error:{1}", args.Url, hadLoadError);
            AppCore.Analytics.SendEvent("Main", "Page Load", System.Uri.EscapeUriString(args.Url));

            // First hide splash if shown
            hideSplash();

            // Set loading spinner invisible to allow our page to be visible
            loadingSpinner.Visibility = ViewStates.Gone;

            _pageTitle = args.WebView.Title;
            _webViewLoading = false;
            _pageURL = args.Url;
            InitializeFavoritesMenu();

			// Only set the error fragment as visible again if it was already visible
			// and we dont have any more errors (if we did, the error fragment would
			// stay visible)
            if (errorFrag != null && errorFrag.IsVisible && !hadLoadError) {
				RemoveFragment(errorFrag);
            }

            if (htmlView.TranslationY > 0.0f)
				SlideHtmlView(false);

			// Hide the pull down refresh image
			refreshPullDown.Alpha = 0.0f;

			// Reset cache setting
			webViewClient.HardRefresh = false;

			// Only hide the status bar if we are online, leave it up if we aren't
			// we could be offline already, or we could be in an error state
			if (mIsOnline) {
				hideStatusbar();
			}

            // Finish any cache entries
            if (mIsOnline && Cache.Instance.Enabled && args.CacheRequest != null && args.CacheRequest.Count > 0) {
                await UpdateCache(args.CacheRequest);
			}
        }

        protected void PageStarted( object client, WebViewPageStartedEventArgs args ) {
            TraceLog.Verbose(TAG, "PageStarted: {0}", args.Url);

            // Show the loading bar from the start
            webProgress.Visibility = ViewStates.Visible;
            webProgress.Progress = 0;

            // Reset current page info until the page finished loading
            _pageTitle = String.Empty;
            _pageURL = String.Empty;
            _webViewLoading = true;

            if (menuFavorites != null) {
                menuFavorites.SetIcon(Resource.Drawable.ic_favorites_no);
            }
        }

        /// <summary>
        /// An SSL failure on the very first page (no OriginalUrl and no back history) gets the
        /// full-screen error fragment, because nothing valid is underneath it. Any later SSL
        /// failure only shows an alert, so a "Try Again" button cannot simply reopen the same bad
        /// URL, and iframes on a good page do not blank it.
        /// </summary>
        protected void PageSSLError( object client, WebViewPageSSLErrorEventArgs args ) {

            // Generate a custom, localized SSL error message
            var host = "<UNKNOWN>";
            // TryCreate fails on relative or malformed URLs, and the alert then shows the
            // "<UNKNOWN>" placeholder as the host.
            System.Uri parsedSslUrl;
            if (System.Uri.TryCreate(args.SslError.Url, UriKind.Absolute, out parsedSslUrl)) {
                host = parsedSslUrl.Host;
            }

            // See if the url that just had an SSL error was previously loaded in our webview
            // if it was, only show an alert box, to prevent baiting the user to click "Try Again"
            // to just open the error again... this would be bad for sites that are using "iframes" too
            // If the current start url had an ssl error, or the next url we're loading will be the first
            // real url in the webview, we need to treat this different, and show our "SSL Error fragment"
            // and blank the webview content
            if (String.IsNullOrEmpty(args.WebView.OriginalUrl) && !args.WebView.CanGoBack()) {
                TraceLog.Error(TAG, "Starting Url had an SSL Error, displaying fragment");
                // The existing fragment is reused so that repeated SSL errors only update its
                // content and never stack a second fragment in the container.
                var frag = errorFrag;
                if (frag == null) {
                    frag = ErrorPromptFragment.NewInstance();
                    
                    // Make sure the settings panel stays visible and we don't make this fragment not visible
                    // since it is over a white window obscuring everything
                    SlideHtmlView(true);
                    settingsLayout.Visibility = ViewStates.Visible;
                }
                frag.SetupForSSLError(args);

                // Add fragment if not already shown
                if (errorFrag == null) {
                    errorFrag = frag;
                    AddErrorFragment(errorFrag);
                }

                // reset flags
                this.hadLoadError = true;

				// Also hide the status bar at the bottom, this will just lead to confusion
				hideStatusbar();
            } else {
                // Otherwise just show an alert window (we were already on a proper page, backing up to an invalid SSL url in the stack
                // should just show an alert that explains the error)
                var builder = new AlertDialog.Builder(this);
                builder.SetTitle("SSL Error").SetMessage(String.Format("Page not displayed, invalid certificate for {0}", host)).SetIcon(global::Android.Resource.Drawable.IcDialogAlert)
                    .SetPositiveButton(global::Android.Resource.String.Ok, (s, e) => { /* do nothing */ })
                    .SetNeutralButton("Open in Browser", (s, e) => {
                        try {	
	                        this.StartActivity (new Intent (Intent.ActionView, global::Android.Net.Uri.Parse (args.SslError.Url)));
                        } catch (ActivityNotFoundException) {
                            Toast.MakeText(this, "No App found to handle link", ToastLength.Short).Show();
                            TraceLog.Warn(TAG, "No Activity found for {0}", args.SslError.Url);
                        }
                    }).Show();
            }
        }

        /// <summary>
        /// Handles load failures from the main web view client. The web view is made invisible so
        /// the native error fragment replaces the platform's own error page. hadLoadError stays
        /// true until a navigation helper or ReloadPage clears it.
        /// </summary>
        protected void PageError( object client, WebViewErrorEventArgs args ) {
			// Making the view invisible will enable us to show a native "no connection found/now available"
			// message instead of an Android generated "No Widget Found"
			htmlView.Visibility = ViewStates.Invisible;
			TraceLog.Warn(TAG, "Page Error: {0} on {1}", args.Description, args.FailingUrl);
            
            // First hide splash if shown
            hideSplash();

            loadingSpinner.Visibility = ViewStates.Gone;
            webProgress.Visibility = ViewStates.Gone;
			webViewClient.HardRefresh = false;
            hadLoadError = true;

			// All other non-eternet interface related errors should hide the status bar, since its unrelated
			// to our own network services
			hideStatusbar();

            // Show error message
            var frag = errorFrag;
            if (frag == null) {
                frag = ErrorPromptFragment.NewInstance();

                // Make sure the settings panel stays visible
                SlideHtmlView(true);
                settingsLayout.Visibility = ViewStates.Visible;                
            }
            // Runs for both a new fragment and a reused one, so the message always matches the
            // latest failure and connectivity state.
            frag.SetupForWebViewError(args, mIsOnline);

            // Add fragment if not already shown
            if (errorFrag == null) {
                errorFrag = frag;
                AddErrorFragment(errorFrag);
            }

            // Post error to analytics
            AppCore.Analytics.SendError(String.Format("Page Error: {0} on {1}", args.Description, args.FailingUrl));
        }

        protected void PageNeedsConnection( object client, WebViewUrlEventArgs args) 
		{
			TraceLog.Info(TAG, "Page: {0} needs connectivity", args.Url);
            showStatusbar( Resource.String.status_netrequired );
        }

        /// <summary>
        /// Downloads go through the system DownloadManager, and the app default user agent is used
        /// when the page gave none.
        /// </summary>
        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength) {
            global::Android.Net.Uri todownload =
                global::Android.Net.Uri.Parse(url);

            DownloadManager.Request req = new DownloadManager.Request(todownload);
            if (String.IsNullOrWhiteSpace(userAgent)) {
                req.AddRequestHeader("User-Agent", AppCore.DefaultUserAgent);
            } else {
                req.AddRequestHeader("User-Agent", userAgent);
            }

            if (!String.IsNullOrWhiteSpace(mimetype)) {
                req.SetMimeType(mimetype);
            }
            req.AllowScanningByMediaScanner();
            req.SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted);

            DownloadManager dm = GetSystemService(Context.DownloadService) as DownloadManager;
            dm.Enqueue(req);
            Toast.MakeText(this, "Download started", ToastLength.Short).Show();
        }

		#region hide / show splash
		/// <summary>
		/// The 5-second timer backs up the load events in case neither PageLoaded nor PageError
		/// hides the splash.
		/// </summary>
		public void showSplash() {
            if (showingSplash == true) {
				return;
            }

            showingSplash = true;

			// Start by ensuring splash is shown if not already visible
			var splashLayout = FindViewById<FrameLayout> (Resource.Id.splashFrame);

			// Load splash from proper location
			loadSplash();

			// Go ahead and show our splash
			splashLayout.Visibility = global::Android.Views.ViewStates.Visible;

			// Remove after a 5 second delay, this is just backup hiding in case the load cycle
			// doesnt hide the splash
			queHideSplash();
        }

        async void queHideSplash() {
            await Task.Delay(5000);
            hideSplash();
        }

        public void hideSplash() {
            // Hide reguardless of if the splash is loaded, since this may be called
            // before we are fully loaded

            if (this.IsFinishing)
                return;

			// Nothing is showing? Nothing to hide
			if (showingSplash == false)
				return;
			
			showingSplash = false;

			var mainLayout = FindViewById<LinearLayout> (Resource.Id.mainLayout);
            var splashLayout = FindViewById<FrameLayout> (Resource.Id.splashFrame);
            var splashImage = FindViewById<ImageView> (Resource.Id.splashImage);

            // Try to have some memory left
            splashImage.SetImageDrawable(null);

            mainLayout.Visibility = global::Android.Views.ViewStates.Visible;
            splashLayout.Visibility = global::Android.Views.ViewStates.Gone;

            if (loadingSpinner != null) {
                loadingSpinner.Visibility = ViewStates.Gone;
            }
        }

        public void showStatusbar( int resId ) {
            if (htmlStatus == null) 
				return;

            htmlStatus.SetText (resId);
            htmlStatus.Visibility = global::Android.Views.ViewStates.Visible;
        }
        public void showStatusbar(string sStatus) {
            if (htmlStatus == null)
				return;

            htmlStatus.Text = sStatus;
            htmlStatus.Visibility = global::Android.Views.ViewStates.Visible;
        }
        /// <summary>
        /// Posted to the UI thread because callers can run off it. The null check is repeated
        /// because the activity may be destroyed before the posted action runs.
        /// </summary>
        public void hideStatusbar() {
            if (htmlStatus == null)
				return;

			// Both the page finished and error handlers
			// will be called to hide the status bar, occassionally
			// a dynamic page will mess this process up by chaningn
			// the content afterwards
            RunOnUiThread( () => {
                if (htmlStatus == null)
				    return;

                htmlStatus.Visibility = global::Android.Views.ViewStates.Gone;
            } );
        }

		/// <summary>
		/// In preview apps a downloaded splash takes priority. Otherwise multi-tenant apps use the
		/// tenant splash if the file exists, and fall back to the bundled asset.
		/// </summary>
		private void loadSplash() {
			var app = AppCore.CurrentAppInfo;
			string sImgFile = app.SplashImgName;

            // First see if we are in preview mode, files here, overwrite everything else
			var splashView = FindViewById<ImageView>(Resource.Id.splashImage);
            if (AppCore.IsPreviewApp && !String.IsNullOrWhiteSpace(sImgFile) && AppCore.FileSys.FileExists(sImgFile)) {
                using (Stream input = AppCore.FileSys.OpenRead(sImgFile)) 
                    splashView.SetImageBitmap(BitmapFactory.DecodeStream(input));

				splashView.Invalidate();
				return;
			}

			// Load the bundle splash, in case we're in preview mode
			// we'll grab our preview splash from our downloaded file system
			// its nice to have the other not null, so we're preloading it
			// into view for later regardless of mode
			app = AppCore.BundleAppInfo;
			string sBundleName = app.SplashImgName;

			bool bUseBundle = true;

            if (AppCore.IsMulti) {
                Tenant tenant = AppCore.TenantDB.CurrentTenant;

				sImgFile = PersistentLayer.Instance.GetString("tenant_splash_Location", null);
				// Figure out what happens when we hide our current splash
				string sSplashUrl = PersistentLayer.Instance.GetString("current_splash_url", null);

                // If the user just selected a new tenant, "tenant" will not be null 
                if (tenant != null) {

					// A tenant without a splash URL falls back to the bundled image.
					if (String.IsNullOrWhiteSpace(tenant.SplashUrl)) {
                        sImgFile = null;
                    // Update the splash if it will change after we hide the current one
                    } else if (tenant.SplashUrl != sSplashUrl) {
                        AppCore.TenantDB.ScheduleDownloadSplash(tenant);
                    }

                    // Save to Favorites
                    if (!AppCore.FavoriteDB.IsExists(tenant.Url, true)) {
                        if (!AppCore.FavoriteDB.AddFavorite ( new Favorite () {
                                Name = tenant.Name,
                                Url = tenant.Url,
                                IsSharedApp = true,
                                TenantId = tenant.Id,
                                AppId = AppCore.CurrentAppInfo.AppId
                            })) {
                                TraceLog.Error(TAG, "Mutitenant App not save to favorites");
                        }
                    }
				}

				// New tenant / different splash time, try to load the new version
                if (sImgFile != null && AppCore.FileSys.FileExists(sImgFile)) {
					sBundleName = sImgFile;
					bUseBundle = false;
				} else {
					bUseBundle = true;
				}
			}

			if (bUseBundle) {
                using (Stream input = this.Assets.Open(sBundleName))
                    splashView.SetImageBitmap(BitmapFactory.DecodeStream(input));                
            }
            else {
                using (Stream input = AppCore.FileSys.OpenRead(sBundleName)) 
                    splashView.SetImageBitmap(BitmapFactory.DecodeStream(input));                
            }

            splashView.Invalidate();
        }

		#endregion

		public void AddErrorFragment(Fragment frag) {
            FragmentManager.BeginTransaction()
                .Add(Resource.Id.floatingPromptContainer, frag)
                .SetTransition(FragmentTransit.None).CommitAllowingStateLoss();
        }

		#region Add/Remove Fragments
        public void AddFragment(Fragment frag, int container = Resource.Id.errorPromptContainer)
        {
            FragmentManager.BeginTransaction()
                .Add(container, frag)
                .SetTransition(FragmentTransit.FragmentOpen).CommitAllowingStateLoss ();
        }


		/// <summary>
		/// Clears the matching field before removal, so a later prompt or error can create a new
		/// fragment.
		/// </summary>
		public void RemoveFragment(Fragment frag) {
            if (frag == geoFrag) {
                geoFrag = null;
            }

            if (frag == errorFrag) {
                htmlView.Visibility = ViewStates.Visible;
                errorFrag = null;
            }

            // Remove is a soft action in the app (ignores insets for performance)
            // Pop out takes care of invisibleness
            QueueHideSettings();
			FragmentManager.BeginTransaction()
                .Remove(frag)
			    .SetTransition(FragmentTransit.FragmentClose).CommitAllowingStateLoss();
		}
        #endregion


		#region IConnectivityListener implementation

		/// <summary>
		/// Keeps both web views informed of the network state so navigator.onLine reflects it.
		/// </summary>
		public void ConnectivityChanged(bool isAvailable)
        {
            mIsOnline = isAvailable;
            if (htmlView != null) {
                htmlView.SetNetworkAvailable(isAvailable);
            }
            if (footerView != null) {
                footerView.SetNetworkAvailable(isAvailable);
            }
            if (isAvailable) {
                hideStatusbar();
            }
        }

        /// <summary>
        /// Does nothing when the activity is stopped (cts is null). Any failure or cancellation is
        /// swallowed, because caching is best effort.
        /// </summary>
        public async Task UpdateCache(ConcurrentBag<BaseCacheRequest> updates) {
			if (this.cts == null || updates == null || updates.IsEmpty) {
                return;
            }

            try {
	            TraceLog.Verbose(TAG, "Adding/Updating {0} cache entries", updates.Count);
	            // ConfigureAwait(false) means the code after this line may run off the UI thread,
	            // so nothing after it touches views.
	            await Cache.Instance.ExecuteUpdates(updates, this.cts.Token).ConfigureAwait(false);

				// Request the GC to clean up heap let go of old content, since we possibly added
				// or updated a lot of data files and HTML source
	            System.GC.Collect(0);
			}
			catch (OperationCanceledException){}
            catch (AggregateException) { }
            catch (Exception) { }
		}

		#endregion

        #region IGDAppPolicyListener implementation

        void IGDAppPolicyListener.OnGDAppPolicyChange(ANGDAppPolicy policy) {
            if (IsFinishing || htmlView == null) {
                return;
            }

            htmlView.Settings.SetSupportMultipleWindows(!policy.DisableOpenNewWindow);
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// A cancelled source cannot be reused, so it is replaced with a new one.
        /// </summary>
        private void SetupCancelSource() {
            lock (_lock) {
                if (cts != null && cts.IsCancellationRequested){
                    RemoveCancelSource();
                }
                
                if (cts == null) {
                    cts = new CancellationTokenSource();
                }
            }
        }

        private void RemoveCancelSource()
        {
            lock (_lock) {
                if  (cts == null) {
                    return;
                }
                
                cts.Cancel();
                cts.Dispose();
                cts = null;
            }
        }

        private void InitializeFavoritesMenu()
        {
            if (!String.IsNullOrEmpty(_pageURL))
            {
                if (AppCore.FavoriteDB.IsExists(_pageURL))
                {
                    menuFavorites.SetIcon(Resource.Drawable.ic_favorites_yes);
                }
                else
                {
                    menuFavorites.SetIcon(Resource.Drawable.ic_favorites_no);
                }
            }
        }

        async void SaveWithTitle()
        {
            // Get page title from page html source
            _pageTitle = await PushImageDownloader.GetPageTitle(_pageURL);

            SaveFavorites();
        }
        #endregion

    }
}
