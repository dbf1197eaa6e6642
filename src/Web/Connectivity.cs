/*
 * Connects the Android screen to network and gesture events. ConnectivityReceiver turns
 * connectivity broadcasts into a flag that changes only on a real change and is pushed to both web
 * view clients and a listener; ErrorPromptFragment shows why a page failed and reloads it through
 * MainActivity; GestureDelegator reraises scroll and fling as events whose handlers decide whether
 * they were consumed.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public interface IConnectivityListener
	{
		void ConnectivityChanged (bool isAvailable);
	}

	/// <summary>
	/// Follows the network state and, on a change, tells both web view clients and the listener.
	/// </summary>
	public class ConnectivityReceiver : BroadcastReceiver
	{
		/// <summary>
		/// Last reported state, seeded by the constructor so that a broadcast repeating it changes
		/// nothing.
		/// </summary>
		bool _isAvailable;
		readonly IConnectivityListener _listener;
		readonly DelegatingWebViewClient _webClient;
		readonly FooterWebViewClient _footerClient;

		public ConnectivityReceiver (bool isAvailable, IConnectivityListener listener, DelegatingWebViewClient webClient, FooterWebViewClient footerClient)
		{
			_isAvailable = isAvailable;
			_listener = listener;
			_webClient = webClient;
			_footerClient = footerClient;
		}

		public void SetNetworkAvailability (bool isAvailable)
		{
			if (isAvailable == _isAvailable) {
				return;
			}
			_isAvailable = isAvailable;
			// The clients are updated before the listener runs, so the listener already sees the
			// new state in them.
			_webClient.IsConnected = isAvailable;
			_footerClient.IsConnected = isAvailable;
			_listener.ConnectivityChanged (isAvailable);
		}

		public void RegisterSelf (Context context)
		{
			context.RegisterReceiver (this, new IntentFilter (ConnectivityManager.ConnectivityAction));
		}

		public void UnregisterSelf (Context context)
		{
			// Android throws when unregistering a receiver that is not registered, so this call
			// needs a prior RegisterSelf.
			context.UnregisterReceiver (this);
		}

		public override void OnReceive (Context context, Intent intent)
		{
			var info = ((ConnectivityManager)context.GetSystemService (Context.ConnectivityService)).ActiveNetworkInfo;
			// No active network counts as offline; a network that is still connecting counts as
			// online.
			SetNetworkAvailability (info != null && info.IsConnectedOrConnecting);
		}
	}

	/// <summary>
	/// Shown over the page when it failed to load: why, and a Try Again button that reloads it.
	/// </summary>
	public class ErrorPromptFragment : Fragment
	{
		string _message;
		TextView _text;

		public static ErrorPromptFragment NewInstance ()
		{
			return new ErrorPromptFragment ();
		}

		public void SetupForSSLError (WebViewPageSSLErrorEventArgs args)
		{
			System.Uri uri;
			// The host name is shown when the error URL parses as absolute; otherwise the raw
			// string is shown.
			var host = System.Uri.TryCreate (args.SslError.Url, UriKind.Absolute, out uri) ? uri.Host : args.SslError.Url;
			SetMessage (string.Format ("This page can't be shown safely: the certificate for {0} is not valid.", host));
		}

		public void SetupForWebViewError (WebViewErrorEventArgs args, bool isOnline)
		{
			SetMessage (isOnline
				? string.Format ("The page could not be loaded: {0}", args.Description)
				: "You are offline. Connect to the internet and try again.");
		}

		/// <summary>
		/// The message can be set before the view exists; OnCreateView then copies the saved text
		/// into it.
		/// </summary>
		void SetMessage (string message)
		{
			_message = message;
			if (_text != null) {
				_text.Text = message;
			}
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate (Resource.Layout.ErrorPrompt, container, false);
			_text = view.FindViewById<TextView> (Resource.Id.ErrorText);
			_text.Text = _message;
			// The host activity is cast to MainActivity, so the Try Again button works only inside
			// one.
			view.FindViewById<Button> (Resource.Id.TryAgainButton).Click += (s, e) => ((MainActivity)Activity).ReloadPage ();
			return view;
		}
	}

	/// <summary>
	/// Passes the detector's gestures on as events. OnDown answers true, or no fling would follow.
	/// </summary>
	public class GestureDelegator : Java.Lang.Object, GestureDetector.IOnGestureListener
	{
		public event EventHandler<GestureDetector.ScrollEventArgs> ScrollEvent;
		public event EventHandler<GestureDetector.FlingEventArgs> FlingEvent;

		public bool OnDown (MotionEvent e)
		{
			return true;
		}

		public bool OnFling (MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
		{
			// Fling args start as handled and scroll args as unhandled, so with no handler
			// attached a fling is consumed and a scroll is not.
			var args = new GestureDetector.FlingEventArgs (true, e1, e2, velocityX, velocityY);
			FlingEvent?.Invoke (this, args);
			return args.Handled;
		}

		public void OnLongPress (MotionEvent e)
		{
		}

		public bool OnScroll (MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
		{
			var args = new GestureDetector.ScrollEventArgs (false, e1, e2, distanceX, distanceY);
			ScrollEvent?.Invoke (this, args);
			return args.Handled;
		}

		public void OnShowPress (MotionEvent e)
		{
		}

		public bool OnSingleTapUp (MotionEvent e)
		{
			return false;
		}
	}

	/// <summary>
	/// The policy of the no-op GD build: nothing is restricted.
	/// </summary>
	public class ANGDAppPolicy
	{
		public bool DisableOpenNewWindow { get; set; }
		public bool DisablePushUrlOpenBrowser { get; set; }
	}

	public interface IGDAuthListener
	{
	}

	public interface IGDAppPolicyListener
	{
		void OnGDAppPolicyChange (ANGDAppPolicy policy);
	}
}
