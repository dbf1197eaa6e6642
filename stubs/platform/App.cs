// Stand-in for the Android platform: Android.App and Android.OS, with the host's activity manager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Views;
using AndroidHost;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1 }
	public enum FragmentTransit { None = 0, FragmentOpen = 4097, FragmentClose = 8194 }
	public enum DownloadVisibility { VisibleNotifyCompleted = 1 }
	[Flags]
	public enum PendingIntentFlags { UpdateCurrent = 134217728 }

	[AttributeUsage (AttributeTargets.Class)]
	public class ActivityAttribute : Attribute
	{
		public string Icon, Label, Theme;
		public bool MainLauncher, NoHistory, HardwareAccelerated;
		public ConfigChanges ConfigurationChanges;
		public LaunchMode LaunchMode;
		public ScreenOrientation ScreenOrientation;
		public Type ParentActivity;
	}

	[AttributeUsage (AttributeTargets.Class)]
	public class BroadcastReceiverAttribute : Attribute { public string Permission; }

	[AttributeUsage (AttributeTargets.Class)]
	public class ServiceAttribute : Attribute { }

	[AttributeUsage (AttributeTargets.Class, AllowMultiple = true)]
	public class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute (string [] actions) { Actions = actions; }
		public string [] Actions { get; }
		public string [] Categories;
	}

	public class Application : ContextWrapper
	{
		public static Context Context { get; internal set; }
	}

	public class Activity : ContextThemeWrapper, IContextMenuOwner
	{
		internal Activity Caller;
		internal int RequestCode = -1;
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;
		internal bool Resumed, MenuCreated;
		internal readonly Menu Menu = new Menu ();

		public Intent Intent { get; set; }
		public bool IsFinishing { get; internal set; }
		public FragmentManager FragmentManager { get; }
		public LayoutInflater LayoutInflater => new LayoutInflater (this);
		public MenuInflater MenuInflater => new MenuInflater (this);
		public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;
		public View ContentView { get; private set; }
		public override Context ApplicationContext => Application.Context;

		public Activity () { FragmentManager = new FragmentManager (this); }

		public T FindViewById<T> (int id) where T : View => ContentView?.FindViewById<T> (id);
		public void SetContentView (int layoutResId) => SetContentView (LayoutInflater.Inflate (layoutResId, null, false));
		public void SetContentView (View view) => ContentView = view;
		public void RunOnUiThread (Action action) { if (MainLooper.IsMain) action (); else MainLooper.Post (action); }
		public void StartActivityForResult (Intent intent, int requestCode) => ActivityManager.Start (this, intent, requestCode);
		public void Finish () => ActivityManager.Finish (this);
		public void SetResult (Result resultCode) { ResultCode = resultCode; ResultData = null; }
		public void SetResult (Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }
		public void RegisterForContextMenu (View view) => view.ContextMenuOwner = this;

		protected internal virtual void OnCreate (Bundle savedInstanceState) { }
		protected internal virtual void OnStart () { }
		protected internal virtual void OnResume () { }
		protected internal virtual void OnPause () { }
		protected internal virtual void OnStop () { }
		protected internal virtual void OnDestroy () { }
		protected internal virtual void OnNewIntent (Intent intent) { }
		protected internal virtual void OnActivityResult (int requestCode, Result resultCode, Intent data) { }
		public virtual bool OnCreateOptionsMenu (IMenu menu) => true;
		public virtual void OnCreateContextMenu (IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo) { }
		public virtual bool OnContextItemSelected (IMenuItem item) => false;
		public virtual bool OnTouchEvent (MotionEvent e) => false;
		public virtual void OnRequestPermissionsResult (int requestCode, string [] permissions, Permission [] grantResults) { }
		public virtual void OnBackPressed () => Finish ();

		/// <summary>The Up button goes to the [Activity(ParentActivity)] screen, brought back with ClearTop.</summary>
		public virtual bool OnOptionsItemSelected (IMenuItem item)
		{
			var parent = GetType ().GetCustomAttribute<ActivityAttribute> ()?.ParentActivity;
			if (item.ItemId != global::Android.Resource.Id.Home || parent == null)
				return false;
			StartActivity (new Intent (this, parent).AddFlags (ActivityFlags.ClearTop));
			Finish ();
			return true;
		}
	}

	public class Fragment : Java.Lang.Object
	{
		public Bundle Arguments { get; set; }
		public Activity Activity { get; internal set; }
		public bool IsVisible { get; internal set; }
		public View View { get; internal set; }
		public string GetString (int resId, params Java.Lang.Object [] formatArgs) => Activity.Resources.GetString (resId, formatArgs);
		public virtual void OnCreate (Bundle savedInstanceState) { }
		public virtual View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnStart () { }
	}

	public class FragmentManager : Java.Lang.Object
	{
		readonly Activity _activity;
		internal FragmentManager (Activity activity) { _activity = activity; }
		public FragmentTransaction BeginTransaction () => new FragmentTransaction (_activity);
	}

	/// <summary>Adds a fragment's view to its container, or takes it away, when committed.</summary>
	public class FragmentTransaction : Java.Lang.Object
	{
		readonly Activity _activity;
		readonly List<Action> _ops = new List<Action> ();
		internal FragmentTransaction (Activity activity) { _activity = activity; }

		public FragmentTransaction Add (int containerViewId, Fragment fragment)
		{
			_ops.Add (() => {
				var container = _activity.FindViewById<ViewGroup> (containerViewId);
				fragment.Activity = _activity;
				fragment.OnCreate (null);
				fragment.View = fragment.OnCreateView (_activity.LayoutInflater, container, null);
				container.AddView (fragment.View);
				fragment.IsVisible = true;
				fragment.OnStart ();
			});
			return this;
		}

		public FragmentTransaction Remove (Fragment fragment)
		{
			_ops.Add (() => {
				(fragment.View?.Parent as ViewGroup)?.RemoveView (fragment.View);
				fragment.IsVisible = false;
			});
			return this;
		}

		/// <summary>
		/// The transition is ignored in this stub and nothing is animated, unlike Android.
		/// </summary>
		public FragmentTransaction SetTransition (FragmentTransit transit) => this;
		/// <summary>
		/// Runs the queued steps at once and returns 0, unlike Android, which schedules the commit
		/// on the main thread and returns a negative number unless the transaction was added to the
		/// back stack.
		/// </summary>
		public int Commit () { _ops.ForEach (op => op ()); return 0; }
		public int CommitAllowingStateLoss () => Commit ();
	}

	/// <summary>Downloads the file into the data dir's Download folder, as the system's download manager would.</summary>
	public class DownloadManager : Java.Lang.Object
	{
		static long _next;

		public long Enqueue (Request request)
		{
			var id = ++_next;
			Host.Record ("DownloadManager", "Enqueued " + request.Uri);
			Task.Run (() => {
				var dir = System.IO.Path.Combine (Host.DataDir, "Download");
				System.IO.Directory.CreateDirectory (dir);
				var uri = new Uri (request.Uri.ToString ());
				var file = System.IO.Path.Combine (dir, System.IO.Path.GetFileName (uri.LocalPath));
				using (var wc = new WebClient ()) {
					foreach (var h in request.Headers) wc.Headers [h.Key] = h.Value;
					try {
						wc.DownloadFile (uri, file);
						Host.Record ("DownloadManager", "Download complete " + file);
					} catch (WebException e) {
						Host.Record ("DownloadManager", "Download failed " + e.Message);
					}
				}
			});
			return id;
		}

		public class Request : Java.Lang.Object
		{
			public Request (Net.Uri uri) { Uri = uri; }
			public Net.Uri Uri { get; }
			public Dictionary<string, string> Headers { get; } = new Dictionary<string, string> ();
			public Request AddRequestHeader (string header, string value) { Headers [header] = value; return this; }
			/// <summary>
			/// The MIME type is ignored in this stub, while Android uses it for the downloaded
			/// file.
			/// </summary>
			public Request SetMimeType (string mimeType) => this;
			public void AllowScanningByMediaScanner () { }
			public Request SetNotificationVisibility (DownloadVisibility visibility) => this;
		}
	}

	public class PendingIntent : Java.Lang.Object
	{
		readonly Context _context;
		PendingIntent (Context context, Intent intent) { _context = context; Intent = intent; }
		public Intent Intent { get; }
		/// <summary>
		/// The request code and flags are ignored, so every call gives a new PendingIntent, whereas
		/// Android hands back, and with UpdateCurrent updates, a matching existing one.
		/// </summary>
		public static PendingIntent GetActivity (Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent (context, intent);
		public void Send () => _context.StartActivity (Intent);
	}

	public class Notification : Java.Lang.Object
	{
		public string Title, Text;
		internal int Id;
		public PendingIntent ContentIntent;
		public bool AutoCancel;

		public class Builder : Java.Lang.Object
		{
			readonly Notification _n = new Notification ();
			public Builder (Context context) { }
			public Builder SetContentTitle (string title) { _n.Title = title; return this; }
			public Builder SetContentText (string text) { _n.Text = text; return this; }
			public Builder SetSmallIcon (int icon) => this;
			public Builder SetContentIntent (PendingIntent intent) { _n.ContentIntent = intent; return this; }
			public Builder SetAutoCancel (bool autoCancel) { _n.AutoCancel = autoCancel; return this; }
			public Notification Build () => _n;
		}
	}

	/// <summary>Records notifications so a run can see and tap them.</summary>
	public class NotificationManager : Java.Lang.Object
	{
		public void Notify (int id, Notification notification)
		{
			lock (Host.Notifications) {
				var shown = Host.Notifications.FindIndex (n => n.Id == id);
				notification.Id = id;
				if (shown < 0) Host.Notifications.Add (notification);
				else Host.Notifications [shown] = notification;
			}
			Log.Info ("NotificationManager", string.Format ("notify id={0} title=\"{1}\" text=\"{2}\"", id, notification.Title, notification.Text));
		}
	}

	public abstract class Service : ContextWrapper { }

	public abstract class IntentService : Service { }
}

namespace Android.OS
{
	public enum BuildVersionCodes { JellyBeanMr1 = 17, Kitkat = 19, M = 23 }

	public static class Build
	{
		/// <summary>
		/// Always reports API 23 in this stub, whatever version a device would run.
		/// </summary>
		public static class VERSION { public static BuildVersionCodes SdkInt => BuildVersionCodes.M; }
	}

	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> _values = new Dictionary<string, object> ();
		public bool IsEmpty => _values.Count == 0;
		public ICollection<string> KeySet () => _values.Keys;
		internal object Get (string key) => _values.TryGetValue (key, out var v) ? v : null;
		internal void Put (string key, object value) => _values [key] = value;
		public string GetString (string key) => Get (key) as string;
		public string GetString (string key, string defaultValue) => GetString (key) ?? defaultValue;
		public bool GetBoolean (string key, bool defaultValue) => Get (key) is bool b ? b : defaultValue;
		public void PutString (string key, string value) => Put (key, value);
		public void PutBoolean (string key, bool value) => Put (key, value);
	}

	public class Looper : Java.Lang.Object
	{
		public static Looper MainLooper { get; } = new Looper ();
		public static Looper MyLooper () => AndroidHost.MainLooper.IsMain ? MainLooper : null;
	}

	public class Handler : Java.Lang.Object
	{
		/// <summary>
		/// The looper is ignored: every post goes to the host's main loop, where Android would use
		/// the given looper's thread.
		/// </summary>
		public Handler (Looper looper) { }
		public bool Post (Action action) { AndroidHost.MainLooper.Post (action); return true; }
	}

	public sealed class Message : Java.Lang.Object
	{
		readonly Action<Message> _target;
		public Message (Action<Message> target) { _target = target; }
		public Java.Lang.Object Obj { get; set; }
		/// <summary>
		/// Calls the target at once on the calling thread, unlike Android, which queues the message
		/// on its handler's looper.
		/// </summary>
		public void SendToTarget () => _target (this);
	}
}

namespace AndroidHost
{
	using Android.App;

	/// <summary>
	/// The activity stack: creates the activity an intent names and runs its lifecycle, honours SingleTask,
	/// ClearTop and ClearTask, delivers results, and hands broadcasts to registered receivers.
	/// </summary>
	public static class ActivityManager
	{
		const string TAG = "ActivityManager";
		public static readonly List<Activity> Stack = new List<Activity> ();
		static readonly List<Tuple<BroadcastReceiver, IntentFilter>> _receivers = new List<Tuple<BroadcastReceiver, IntentFilter>> ();

		public static Activity Top => Stack.LastOrDefault ();
		public static Tuple<Activity, int> PendingResult;

		public static void Start (Context from, Intent intent, int requestCode)
		{
			if (!MainLooper.IsMain) { MainLooper.Post (() => Start (from, intent, requestCode)); return; }
			if (intent.Component == null) {
				Host.Record (TAG, "START external " + intent);
				// An intent without a component starts nothing here and is only recorded; a result
				// request waits in PendingResult for DeliverResult, where Android would resolve
				// and launch a matching app.
				if (requestCode >= 0 && from is Activity asker) PendingResult = Tuple.Create (asker, requestCode);
				return;
			}
			Log.Info (TAG, "START " + intent);
			var attr = intent.Component.GetCustomAttribute<ActivityAttribute> ();
			var existing = Stack.LastOrDefault (a => a.GetType () == intent.Component && !a.IsFinishing);
			// As on a device, ClearTask is ignored unless NewTask comes with it.
			if (intent.Flags.HasFlag (ActivityFlags.ClearTask | ActivityFlags.NewTask)) {
				foreach (var a in Stack.ToList ()) Destroy (a);
			} else if (existing != null && (attr?.LaunchMode == LaunchMode.SingleTask || intent.Flags.HasFlag (ActivityFlags.ClearTop))) {
				foreach (var a in Stack.Skip (Stack.IndexOf (existing) + 1).Reverse ().ToList ()) Destroy (a);
				existing.OnNewIntent (intent);
				Show (existing);
				return;
			}
			var below = Top;
			var act = (Activity)Activator.CreateInstance (intent.Component);
			act.Intent = intent;
			act.Caller = from as Activity;
			act.RequestCode = requestCode;
			if (below != null && below.Resumed) { below.Resumed = false; below.OnPause (); }
			Stack.Add (act);
			act.OnCreate (null);
			if (act.IsFinishing) {
				Stack.Remove (act);
				act.OnDestroy ();
				if (below != null && Top == below) Show (below);
				return;
			}
			act.OnStart ();
			Show (act);
			if (below != null && Stack.Contains (below)) {
				below.OnStop ();
				if (below.GetType ().GetCustomAttribute<ActivityAttribute> ()?.NoHistory == true) Finish (below);
			}
		}

		static void Show (Activity act)
		{
			if (act.Resumed || act.IsFinishing) return;
			act.Resumed = true;
			act.OnResume ();
			if (!act.MenuCreated && !act.IsFinishing) {
				act.MenuCreated = true;
				act.OnCreateOptionsMenu (act.Menu);
			}
		}

		static void Destroy (Activity act)
		{
			act.IsFinishing = true;
			Log.Info (TAG, "FINISH " + act.GetType ().Name);
			Stack.Remove (act);
			if (act.Resumed) { act.Resumed = false; act.OnPause (); }
			act.OnStop ();
			act.OnDestroy ();
		}

		public static void Finish (Activity act)
		{
			if (!MainLooper.IsMain) { MainLooper.Post (() => Finish (act)); return; }
			if (act.IsFinishing) return;
			if (!Stack.Contains (act)) { act.IsFinishing = true; return; }
			var wasTop = Top == act;
			Destroy (act);
			if (act.RequestCode >= 0 && act.Caller != null && Stack.Contains (act.Caller))
				act.Caller.OnActivityResult (act.RequestCode, act.ResultCode, act.ResultData);
			if (wasTop && Top != null) {
				Top.OnStart ();
				Show (Top);
			}
			if (Stack.Count == 0) Log.Info (TAG, "Task is empty");
		}

		/// <summary>Delivers the result of an outside activity (a file chooser, say) to the one that asked for it.</summary>
		public static void DeliverResult (Activity to, int requestCode, Result result, Intent data) => to.OnActivityResult (requestCode, result, data);

		public static void Register (BroadcastReceiver r, IntentFilter f) { lock (_receivers) _receivers.Add (Tuple.Create (r, f)); }
		public static void Unregister (BroadcastReceiver r) { lock (_receivers) _receivers.RemoveAll (t => t.Item1 == r); }

		public static void Broadcast (Context context, Intent intent)
		{
			List<BroadcastReceiver> targets;
			// Receivers are matched by action alone and called at once on this thread, whereas
			// Android also checks categories and data and delivers later on the main thread.
			lock (_receivers) targets = _receivers.Where (t => t.Item2.Action == intent.Action).Select (t => t.Item1).ToList ();
			targets.AddRange (Host.App.GetTypes ().Where (t => typeof (BroadcastReceiver).IsAssignableFrom (t) && !t.IsAbstract
				&& t.GetCustomAttributes<IntentFilterAttribute> ().Any (f => f.Actions.Contains (intent.Action)))
				.Select (t => (BroadcastReceiver)Activator.CreateInstance (t)));
			foreach (var r in targets) r.OnReceive (context, intent);
		}
	}
}
