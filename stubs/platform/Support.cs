// Stand-in for the Android platform: the Android Support libraries (v4 fragments, pager and compat helpers; v7 AppCompat).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using AndroidHost;

namespace Android.Support.V4.App
{
	using View = Android.Views.View;

	public class FragmentActivity : Activity
	{
		public FragmentManager SupportFragmentManager { get; } = new FragmentManager ();

		/// <summary>Fragments start with their activity.</summary>
		protected internal override void OnStart ()
		{
			// Of the lifecycle calls, fragments get only OnStart here; the support library also
			// drives their create, resume, pause, stop and destroy steps.
			foreach (var f in SupportFragmentManager.Fragments.ToList ()) f.OnStart ();
		}
	}

	public class FragmentManager : Java.Lang.Object
	{
		internal readonly List<Fragment> Fragments = new List<Fragment> ();
	}

	public class Fragment : Java.Lang.Object, IContextMenuOwner
	{
		public bool RetainInstance { get; set; }
		public FragmentActivity Activity { get; internal set; }
		public View View { get; internal set; }
		public void RegisterForContextMenu (View view) => view.ContextMenuOwner = this;
		public void StartActivity (Intent intent) => Activity.StartActivity (intent);
		public virtual View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnStart () { }
		public virtual void OnCreateContextMenu (IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo) { }
		public virtual bool OnContextItemSelected (IMenuItem item) => false;
		public virtual bool OnOptionsItemSelected (IMenuItem item) => false;
	}

	public abstract class FragmentStatePagerAdapter : V4.View.PagerAdapter
	{
		protected FragmentStatePagerAdapter (FragmentManager fm) { }
		public abstract Fragment GetItem (int position);
	}

	public static class ActivityCompat
	{
		/// <summary>
		/// Always false here; Android returns true after the user has once denied the permission
		/// without choosing not to be asked again.
		/// </summary>
		public static bool ShouldShowRequestPermissionRationale (Activity activity, string permission) => false;

		/// <summary>The user grants what is asked; the answer comes back through OnRequestPermissionsResult.</summary>
		public static void RequestPermissions (Activity activity, string [] permissions, int requestCode)
		{
			Host.Record ("PermissionController", "granted " + string.Join (", ", permissions));
			lock (Content.ContextCompat.Granted) Content.ContextCompat.Granted.UnionWith (permissions);
			MainLooper.Post (() => activity.OnRequestPermissionsResult (requestCode, permissions,
				permissions.Select (p => Android.Content.PM.Permission.Granted).ToArray ()));
		}
	}
}

namespace Android.Support.V4.Content
{
	public static class ContextCompat
	{
		internal static readonly HashSet<string> Granted = new HashSet<string> ();
		public static int CheckSelfPermission (Context context, string permission) { lock (Granted) return Granted.Contains (permission) ? 0 : -1; }
	}
}

namespace Android.Support.V4.View
{
	using View = Android.Views.View;

	public abstract class PagerAdapter : Java.Lang.Object
	{
		public abstract int Count { get; }
	}

	/// <summary>Shows one page at a time; a fling left or right turns it.</summary>
	public class ViewPager : ViewGroup
	{
		public ViewPager (Context context) : base (context) { }
		public ViewPager (Context context, IAttributeSet attrs) : base (context) { }
		PagerAdapter _adapter;
		int _current;

		public PagerAdapter Adapter {
			get => _adapter;
			set {
				_adapter = value;
				RemoveAllViews ();
				if (value is App.FragmentStatePagerAdapter fa) {
					var activity = (App.FragmentActivity)Context;
					// Every page's fragment and view are made at once when the adapter is set; the
					// support ViewPager makes pages lazily, keeping only the current one and its
					// neighbours by default.
					for (int i = 0; i < fa.Count; i++) {
						var f = fa.GetItem (i);
						f.Activity = activity;
						activity.SupportFragmentManager.Fragments.Add (f);
						f.View = f.OnCreateView (activity.LayoutInflater, this, null);
						AddView (f.View);
					}
				}
				CurrentItem = 0;
			}
		}

		public int CurrentItem {
			get => _current;
			set {
				_current = Math.Max (0, Math.Min (value, ChildCount - 1));
				for (int i = 0; i < ChildCount; i++) GetChildAt (i).Visibility = i == _current ? ViewStates.Visible : ViewStates.Gone;
			}
		}
	}

	public static class MenuItemCompat
	{
		public interface IOnActionExpandListener : Runtime.IJavaObject
		{
			bool OnMenuItemActionCollapse (IMenuItem item);
			bool OnMenuItemActionExpand (IMenuItem item);
		}

		public static View GetActionView (IMenuItem item) => ((MenuItem)item).ActionView;
		public static IMenuItem SetOnActionExpandListener (IMenuItem item, IOnActionExpandListener listener) { ((MenuItem)item).ExpandListener = listener; return item; }
	}
}

namespace Android.Support.V7.App
{
	public class AppCompatActivity : V4.App.FragmentActivity
	{
		public ActionBar SupportActionBar { get; private set; }
		public void SetSupportActionBar (V7.Widget.Toolbar toolbar) => SupportActionBar = new ActionBar (toolbar);
	}

	public class ActionBar : Java.Lang.Object
	{
		readonly V7.Widget.Toolbar _toolbar;
		internal ActionBar (V7.Widget.Toolbar toolbar) { _toolbar = toolbar; }
		public string Title { get => _toolbar?.Title; set { if (_toolbar != null) _toolbar.Title = value; } }
		/// <summary>
		/// Does nothing here; the support ActionBar shows the icon.
		/// </summary>
		public void SetIcon (Graphics.Drawables.Drawable icon) { }
		public void SetDisplayHomeAsUpEnabled (bool showHomeAsUp) { if (_toolbar != null) _toolbar.Up = showHomeAsUp; }
	}

	/// <summary>Recorded as the current dialog; a run answers it by its button's text.</summary>
	public class AlertDialog : Java.Lang.Object
	{
		public string Title, Message;
		public readonly List<Tuple<string, EventHandler<DialogClickEventArgs>>> Buttons = new List<Tuple<string, EventHandler<DialogClickEventArgs>>> ();

		public void Click (string text)
		{
			var b = Buttons.FirstOrDefault (x => x.Item1 == text) ?? throw new ArgumentException ("No dialog button " + text);
			Host.Dialog = null;
			b.Item2?.Invoke (this, new DialogClickEventArgs ());
		}

		public override string ToString () => string.Format ("dialog \"{0}\" \"{1}\" [{2}]", Title, Message, string.Join ("|", Buttons.Select (b => b.Item1)));

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog _d = new AlertDialog ();
			public Builder (Context context) { }
			public Builder SetTitle (string title) { _d.Title = title; return this; }
			public Builder SetMessage (string message) { _d.Message = message; return this; }
			/// <summary>
			/// SetCancelable and SetIcon change nothing here, unlike the support
			/// AlertDialog.Builder, where they decide whether back cancels the dialog and what icon
			/// it shows.
			/// </summary>
			public Builder SetCancelable (bool cancelable) => this;
			public Builder SetIcon (int iconId) => this;
			Builder Button (string text, EventHandler<DialogClickEventArgs> handler) { _d.Buttons.Add (Tuple.Create (text, handler)); return this; }
			public Builder SetPositiveButton (int textId, EventHandler<DialogClickEventArgs> handler) => Button (Resource.String.Text (textId), handler);
			public Builder SetNegativeButton (int textId, EventHandler<DialogClickEventArgs> handler) => Button (Resource.String.Text (textId), handler);
			public Builder SetNeutralButton (string text, EventHandler<DialogClickEventArgs> handler) => Button (text, handler);
			public AlertDialog Show ()
			{
				Host.Dialog = _d;
				Log.Info ("AlertDialog", _d.ToString ());
				return _d;
			}
		}
	}
}

namespace Android.Support.V7.Widget
{
	public class Toolbar : ViewGroup
	{
		public Toolbar (Context context) : base (context) { }
		public Toolbar (Context context, IAttributeSet attrs) : base (context) { }
		public string Title { get; set; }
		public bool Up { get; set; }
		public override string Describe () => "toolbar \"" + Title + "\"" + (Up ? " (up)" : "");
	}

	public class SearchView : ViewGroup
	{
		public SearchView (Context context) : base (context) { }
		public SearchView (Context context, IAttributeSet attrs) : base (context) { }
		public string QueryHint { get; set; }
		public string Query { get; private set; }
		public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;

		public void Submit (string query)
		{
			Query = query;
			QueryTextSubmit?.Invoke (this, new QueryTextSubmitEventArgs (true, query));
		}

		public class QueryTextSubmitEventArgs : EventArgs
		{
			public QueryTextSubmitEventArgs (bool handled, string query) { Handled = handled; Query = query; }
			public bool Handled { get; set; }
			public string Query { get; }
		}
	}
}
