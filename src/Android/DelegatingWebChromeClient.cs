/*
 * Extends WebChromeClient so that most browser-chrome callbacks go to public delegate fields or
 * events, with the base behaviour or a fixed result used when no delegate is set. Full-screen
 * custom views are added to a root layout that is held only by a weak reference. Only one custom
 * view can be shown at a time, and showing or hiding one raises CustomViewShown or
 * CustomViewHidden. The video loading spinner is built on first request and cached weakly. Page
 * load progress is reported through ProgressChanged with a WebViewProgressEventArgs.
 */
using System;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Widget;
using Microsoft.Azure.NotificationHubs.Android;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// Delegating web chrome client.
    /// </summary>
    public class DelegatingWebChromeClient : WebChromeClient
    {
        #region Constants

        private const string TAG = "DelegWebChromeClient";
        /// <summary>
        /// One shared static instance, passed to every AddView call in OnShowCustomView, so each
        /// custom view fills its parent and is centred.
        /// </summary>
        protected static readonly FrameLayout.LayoutParams CUSTOM_VIEW_LAYOUT = new FrameLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent, GravityFlags.Center);

        #endregion

        #region Fields

        /// <summary>
        /// Non-null exactly while a custom view is shown. OnShowCustomView sets it,
        /// OnHideCustomView clears it, and IsCustomViewShowing reads it.
        /// </summary>
        protected View mCustomView;
        /// <summary>
        /// Paired with mCustomView. OnHideCustomView must notify it before clearing both fields.
        /// </summary>
        protected ICustomViewCallback mCustomViewCallback;
        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="GaldaLin.TouchApp.Viewer.Android.DelegatingWebChromeClient"/> class.</summary>
        public DelegatingWebChromeClient()
            : base ()
        {
        }

        /// <summary>
        /// The layout is stored only weakly, so this client does not keep it alive. If it is
        /// collected, RootLayout returns null and custom views are refused.
        /// </summary>
        public DelegatingWebChromeClient(ViewGroup rootLayout)
            : base ()
        {
            this.RootLayout = rootLayout;
        }

        #endregion

        #region Events

        public event EventHandler<ViewEventArgs> CustomViewShown;

        public event EventHandler CustomViewHidden;

        public event EventHandler<WebViewProgressEventArgs> ProgressChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Public delegate fields rather than events, so each holds one handler. A null field means
        /// the matching override uses its fallback.
        /// </summary>
        public Func<Bitmap> GetDefaultVideoPoster;

        public Action<WebView> OnCloseWindowCallback;

        /// <summary>
        /// With no delegate, OnCreateWindow returns false, so no new window is opened.
        /// </summary>
        public Func<WebView, bool, bool, Message, bool> OnCreateWindowCallback;

        public Action<DelegatingWebChromeClient> GeolocationPermissionsHidePrompt;

        public Action<DelegatingWebChromeClient, string, GeolocationPermissions.ICallback> GeolocationPermissionsShowPrompt;

        public Func<WebView, string, bool> AllowJsAlertCallback;

        public Action<IValueCallback, Java.Lang.String, Java.Lang.String> OpenFileChooserCallBack;

        public Func<WebView,IValueCallback, FileChooserParams, bool> OnFileChooserCallBack;

        /// <summary>
        /// Starts with a null target, so RootLayout reads as null until it is set.
        /// </summary>
        private System.WeakReference<ViewGroup> _wViewGroup = new WeakReference<ViewGroup>(null);
        public ViewGroup RootLayout
        {
            get
            {
                ViewGroup target;
                return _wViewGroup.TryGetTarget(out target) ? target : null;
            }

            set
            {
                // Clearing the root also drops the cached loading view, which was built with the
                // old root's Context. The next request builds a new one.
                if (value == null)
                {
                    this.mwVideoLoadingView.SetTarget(null);
                }

                _wViewGroup.SetTarget(value);
            }
        }

        private System.WeakReference<View> mwVideoLoadingView = new WeakReference<View>(null);
        public View VideoLoadingView
        {
            get
            {
                View target;
                return this.mwVideoLoadingView.TryGetTarget(out target) ? target : null;
            }

            // Protected, so only GetVideoLoadingProgressView or a subclass can replace the cached
            // view.
            protected set
            {
                this.mwVideoLoadingView.SetTarget(value);
            }
        }

        public bool IsCustomViewShowing
        {
            get
            {
                return this.mCustomView != null;
            }
        }

        #endregion

        #region WebChromeClient implementation

        public override void OnCloseWindow(WebView window)
        {
            if (this.OnCloseWindowCallback != null)
            {
                OnCloseWindowCallback(window);
            }
            else
            {
                base.OnCloseWindow(window);
            }
        }

        public override bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg)
        {
            if (this.OnCreateWindowCallback != null)
            {
                return OnCreateWindowCallback(view, isDialog, isUserGesture, resultMsg);
            }

            return false;
        }

        /// <summary>
        /// The base method runs first; the delegate, when set, is notified afterwards.
        /// </summary>
        public override void OnGeolocationPermissionsHidePrompt()
        {
            base.OnGeolocationPermissionsHidePrompt();
            if (this.GeolocationPermissionsHidePrompt != null)
            {
                GeolocationPermissionsHidePrompt(this);
            }

        }

        /// <summary>
        /// When a delegate is set, the base is not called, so the delegate alone must answer the
        /// permission callback.
        /// </summary>
        public override void OnGeolocationPermissionsShowPrompt(string origin, GeolocationPermissions.ICallback callback)
        {
            if (this.GeolocationPermissionsShowPrompt != null)
            {
                GeolocationPermissionsShowPrompt(this, origin, callback);
            }
            else
            {
                base.OnGeolocationPermissionsShowPrompt(origin, callback);
            }
        }
			
        public override void OnHideCustomView()
        {
            base.OnHideCustomView();
            // A hide request with nothing showing stops after the base call, so repeated hides do
            // no harm.
            if (mCustomView == null)
            {
                return;
            }
			
            mCustomView.Visibility = ViewStates.Gone;

            var viewGroup = RootLayout;
            // If the root has been collected, the view is not removed, but the state below is
            // still reset.
            if (viewGroup != null)
            {
                viewGroup.RemoveView(mCustomView);
            }

            // The WebView's callback is told first, the fields are cleared next, and the event is
            // raised last, so handlers see IsCustomViewShowing as false.
            mCustomViewCallback.OnCustomViewHidden();
            mCustomView = null;
            mCustomViewCallback = null;
            OnCustomViewHidden();
        }

        /// <summary>
        /// Overridable hook. Copying the handler to a local keeps an unsubscribe between the check
        /// and the call from causing a null call.
        /// </summary>
        protected virtual void OnCustomViewHidden()
        {
            var handler = CustomViewHidden;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public override void OnShowCustomView(View view, ICustomViewCallback callback)
        {
            var viewGroup = RootLayout;

            // if a view already exists then immediately terminate the new one
            if (mCustomView != null || viewGroup == null)
            {
                // The request is refused both when a view is already shown and when there is no
                // root. Only the new callback is told "hidden"; the current view is left
                // untouched.
                callback.OnCustomViewHidden();
                return;
            }

            mCustomView = view;

            mCustomViewCallback = callback;

            viewGroup.AddView(view, CUSTOM_VIEW_LAYOUT);

            // The root is made visible and raised above its siblings so the full-screen view
            // covers the rest of the screen.
            viewGroup.Visibility = ViewStates.Visible;
            viewGroup.BringToFront();
            // Raised only after the view has been added to the root.
            OnViewShown(new ViewEventArgs { View = view });
        }

        protected virtual void OnViewShown(ViewEventArgs e)
        {
            var handler = CustomViewShown;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Returns null when there is no root, and returns the cached view when one is still alive.
        /// Otherwise it builds a vertical LinearLayout holding a centred ProgressBar.
        /// </summary>
        protected virtual View GetVideoLoadingProgressView()
        {
            var viewGroup = RootLayout;
            if (viewGroup == null)
            {
                return null;
            }

            if (VideoLoadingView != null)
            {
                return VideoLoadingView;
            }

            LinearLayout layout = new LinearLayout(viewGroup.Context);
            layout.Orientation = Orientation.Vertical;
            // The outer layout gets RelativeLayout parameters with CenterInParent, which centre it
            // when it is placed in a RelativeLayout.
            RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            layoutParams.AddRule(LayoutRules.CenterInParent);
            layout.LayoutParameters = layoutParams;

            ProgressBar bar = new ProgressBar(viewGroup.Context);
            LinearLayout.LayoutParams barLayoutParams = new LinearLayout.LayoutParams(
                LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
            barLayoutParams.Gravity = GravityFlags.Center;
            bar.LayoutParameters = barLayoutParams;

            layout.AddView(bar);

            // Cached only weakly. If the view is collected, the next call builds a fresh one.
            VideoLoadingView = layout;
            return layout;
        }

        public override Bitmap DefaultVideoPoster
        {
            get
            {
                // Returns null when no delegate is set; otherwise the delegate is called on every
                // read.
                return this.GetDefaultVideoPoster == null ? null : this.GetDefaultVideoPoster();
            }
        }

        public override View VideoLoadingProgressView
        {
            get
            {
                return this.GetVideoLoadingProgressView();
            }
        }

        /// <summary>
        /// The Export attribute makes this method visible to Java under the name openFileChooser,
        /// because it overrides nothing in the binding. With no delegate it does nothing.
        /// </summary>
        [Java.Interop.Export]
        public void openFileChooser(IValueCallback uploadMsg, Java.Lang.String acceptType, Java.Lang.String capture)
        {
            if (this.OpenFileChooserCallBack != null)
            {
                OpenFileChooserCallBack(uploadMsg, acceptType, capture);
            }
        }

        /// <summary>
        /// Returning false without a delegate tells the WebView that the chooser request was not
        /// handled.
        /// </summary>
        public override bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
        {
            if (this.OnFileChooserCallBack != null)
            {
                return OnFileChooserCallBack(webView, filePathCallback, fileChooserParams);
            }
        
            return false;
        }

        /// <summary>
        /// The base is not called. The event is raised only when it has subscribers, with a new
        /// args object each time.
        /// </summary>
        public override void OnProgressChanged(WebView view, int newProgress)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new WebViewProgressEventArgs(view, newProgress));
            }
        }
        #endregion
    }

    /// <summary>
    /// Event data that carries one ConsoleMessage, set through the property.
    /// </summary>
    public class WebConsoleMessageEventArgs : EventArgs
    {
        #region Constructors

        public WebConsoleMessageEventArgs()
            : base()
        {
        }

        #endregion

        #region Properties

        public ConsoleMessage ConsoleMessage { get; set; }

        #endregion
    }

    /// <summary>
    /// Adds the new progress value, 0 to 100, reported by OnProgressChanged.
    /// </summary>
    public class WebViewProgressEventArgs : WebViewEventArgs
    {
        #region Constructors

        public WebViewProgressEventArgs()
            : base()
        {
        }

        public WebViewProgressEventArgs(WebView view, int progress)
            : base(view)
        {
            this.NewProgress = progress;
        }

        #endregion

        #region Properties

        public int NewProgress { get; set; }

        #endregion
    }
}
