// Stand-in for the Android platform: Android.Views, animations, and the layout and menu inflaters reading the app's XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Util;
using AndroidHost;

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
		}
	}

	public static class Resource
	{
		public static class String
		{
			public const int Ok = 0x0104000a, Yes = 0x01040013, No = 0x01040009;
			/// <summary>
			/// Ok, Yes and No give fixed English text here; Android gives them in the device's
			/// language.
			/// </summary>
			internal static string Text (int id) => id == Ok ? "OK" : id == Yes ? "Yes" : id == No ? "No" : Application.Context.GetString (id);
		}
		public static class Drawable { public const int IcDialogAlert = 0x01080027; }
		public static class Id { public const int Home = 0x0102002c; }
	}
}

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	[Flags]
	public enum GravityFlags { Top = 48, Right = 5, Center = 17 }
	public enum MotionEventActions { Down = 0, Up = 1, Move = 2 }

	public class ContextThemeWrapper : ContextWrapper { }

	interface IContextMenuOwner
	{
		void OnCreateContextMenu (IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo);
		bool OnContextItemSelected (IMenuItem item);
	}

	public class View : Java.Lang.Object
	{
		public View (Context context) { Context = context; }
		public View (Context context, IAttributeSet attrs) : this (context) { }

		public interface IOnTouchListener : Runtime.IJavaObject { bool OnTouch (View v, MotionEvent e); }

		public Context Context { get; }
		public int Id { get; set; }
		public virtual ViewStates Visibility { get; set; }
		public float Alpha { get; set; } = 1f;
		public float TranslationY { get; set; }
		public int ScrollY { get; set; }
		public int Height { get; set; }
		public bool Enabled { get; set; } = true;
		public bool Focusable { get; set; }
		public bool FocusableInTouchMode { get; set; }
		public bool Clickable { get; set; }
		public int Background { get; private set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public ViewGroup Parent { get; internal set; }
		public IOnTouchListener TouchListener { get; private set; }
		internal object ContextMenuOwner;
		public event EventHandler Click;

		public T FindViewById<T> (int id) where T : View => (T)Find (id);
		internal virtual View Find (int id) => Id == id ? this : null;
		public virtual IEnumerable<View> Children => Enumerable.Empty<View> ();

		public void SetOnTouchListener (IOnTouchListener l) => TouchListener = l;
		/// <summary>
		/// SetPadding and the other void methods down to Invalidate do nothing here; on Android
		/// they change padding, drawing order, focus, animation and redrawing.
		/// </summary>
		public void SetPadding (int left, int top, int right, int bottom) { }
		public void SetBackgroundResource (int resid) => Background = resid;
		public void BringToFront () { }
		public void ClearFocus () { }
		public void StartAnimation (Animations.Animation animation) { }
		public void Invalidate () { }
		public virtual bool PerformClick ()
		{
			if (Click == null) return false;
			Click (this, EventArgs.Empty);
			return true;
		}

		/// <summary>What a screen print shows for this view; null shows nothing but its children.</summary>
		public virtual string Describe () => Background == 0 ? null : "<" + Host.ResName ("Drawable", Background) + ">";
	}

	public class ViewGroup : View
	{
		readonly List<View> _children = new List<View> ();
		public ViewGroup (Context context) : base (context) { }
		public ViewGroup (Context context, IAttributeSet attrs) : base (context) { }

		public override IEnumerable<View> Children => _children.ToList ();
		public int ChildCount => _children.Count;
		public View GetChildAt (int index) => _children [index];
		/// <summary>
		/// A child that already has a parent is taken from it first; Android throws
		/// IllegalStateException instead.
		/// </summary>
		public void AddView (View child) { child.Parent?.RemoveView (child); _children.Add (child); child.Parent = this; }
		public void AddView (View child, LayoutParams lp) { child.LayoutParameters = lp; AddView (child); }
		public void RemoveView (View view) { if (_children.Remove (view)) view.Parent = null; }
		public void RemoveAllViews () { foreach (var c in _children.ToList ()) RemoveView (c); }

		internal override View Find (int id) => base.Find (id) ?? Children.Select (c => c.Find (id)).FirstOrDefault (v => v != null);

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1, WrapContent = -2;
			public LayoutParams (int width, int height) { Width = width; Height = height; }
			public int Width, Height;
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams (int width, int height) : base (width, height) { }
		}
	}

	public class LayoutInflater : Java.Lang.Object
	{
		readonly Context _context;
		public LayoutInflater (Context context) { _context = context; }
		static readonly XNamespace A = "http://schemas.android.com/apk/res/android";

		public View Inflate (int resource, ViewGroup root, bool attachToRoot)
		{
			// Always returns the inflated view; Android returns root instead when root is given
			// and attachToRoot is true.
			var view = Build (XDocument.Load (Host.ResFile ("layout", Host.ResName ("Layout", resource))).Root);
			if (root != null && attachToRoot) root.AddView (view);
			return view;
		}

		View Build (XElement e)
		{
			var name = e.Name.LocalName;
			var type = Host.FindType (name.Contains (".") ? name : "Android.Widget." + name)
				?? Host.FindType ("Android.Views." + name) ?? Host.FindType ("Android.Webkit." + name)
				?? throw new InvalidOperationException ("Unknown view " + name);
			var ctor = type.GetConstructor (new [] { typeof (Context), typeof (IAttributeSet) });
			// Views get null attributes; only id, visibility, text and src are read from the XML
			// below, so any other attribute in a layout has no effect.
			var view = (View)(ctor != null ? ctor.Invoke (new object [] { _context, null }) : Activator.CreateInstance (type, _context));
			view.Id = RefId ((string)e.Attribute (A + "id"));
			var vis = (string)e.Attribute (A + "visibility");
			view.Visibility = vis == "gone" ? ViewStates.Gone : vis == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
			if (view is Widget.TextView tv)
				tv.Text = Text ((string)e.Attribute (A + "text"));
			var src = (string)e.Attribute (A + "src");
			if (view is Widget.ImageView iv && src != null)
				iv.SetImageResource (Host.ResId ("Drawable", src.Substring (src.IndexOf ('/') + 1)));
			if (view is ViewGroup g)
				foreach (var c in e.Elements ()) g.AddView (Build (c));
			return view;
		}

		internal static int RefId (string value) => value == null ? 0 : Host.ResId ("Id", value.Substring (value.IndexOf ('/') + 1));

		internal static string Text (string value)
		{
			if (value == null || !value.StartsWith ("@string/")) return value;
			return Content.Res.Resources.Strings [value.Substring (8)];
		}
	}

	public class MenuInflater : Java.Lang.Object
	{
		static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
		readonly Context _context;
		public MenuInflater (Context context) { _context = context; }

		public void Inflate (int menuRes, IMenu menu)
		{
			foreach (var e in XDocument.Load (Host.ResFile ("menu", Host.ResName ("Menu", menuRes))).Root.Elements ("item")) {
				// Only id, title and actionViewClass are read; icon, order and showAsAction are
				// ignored.
				var item = (MenuItem)menu.Add (0, LayoutInflater.RefId ((string)e.Attribute (A + "id")), 0, LayoutInflater.Text ((string)e.Attribute (A + "title")));
				var actionView = (string)e.Attribute (A + "actionViewClass");
				if (actionView != null)
					item.ActionView = (View)Activator.CreateInstance (Host.FindType (actionView), _context);
			}
		}
	}

	public interface IMenu : Runtime.IJavaObject
	{
		IMenuItem FindItem (int id);
		IMenuItem Add (int groupId, int itemId, int order, string title);
	}

	public interface IMenuItem : Runtime.IJavaObject
	{
		int ItemId { get; }
		string TitleFormatted { get; }
		IMenuItem SetIcon (int iconRes);
	}

	public interface IContextMenu : IMenu
	{
		IContextMenu SetHeaderTitle (string title);
	}

	public interface IContextMenuContextMenuInfo : Runtime.IJavaObject { }

	public class Menu : Java.Lang.Object, IContextMenu
	{
		public List<MenuItem> Items { get; } = new List<MenuItem> ();
		public IMenuItem FindItem (int id) => Items.FirstOrDefault (i => i.ItemId == id);
		/// <summary>
		/// groupId and order are ignored, so items stay in the order added; Android sorts them by
		/// order.
		/// </summary>
		public IMenuItem Add (int groupId, int itemId, int order, string title)
		{
			var item = new MenuItem (itemId, title);
			Items.Add (item);
			return item;
		}
		public IContextMenu SetHeaderTitle (string title) => this;
	}

	public class MenuItem : Java.Lang.Object, IMenuItem
	{
		public MenuItem (int id, string title) { ItemId = id; TitleFormatted = title; }
		public int ItemId { get; }
		public string TitleFormatted { get; }
		public int Icon { get; private set; }
		public View ActionView { get; set; }
		public bool Expanded { get; set; }
		public Support.V4.View.MenuItemCompat.IOnActionExpandListener ExpandListener { get; set; }
		public IMenuItem SetIcon (int iconRes) { Icon = iconRes; return this; }
	}

	public class MotionEvent : Java.Lang.Object
	{
		public MotionEvent (MotionEventActions action, float x, float y, long eventTime)
		{
			Action = action; _x = x; _y = y; EventTime = eventTime;
		}
		readonly float _x, _y;
		public MotionEventActions Action { get; }
		public long EventTime { get; }
		public float GetX () => _x;
		public float GetY () => _y;
		public float RawY => _y;
	}

	/// <summary>Turns a down / move / up sequence into OnDown, OnScroll and, for a fast enough move, OnFling.</summary>
	public class GestureDetector : Java.Lang.Object
	{
		readonly IOnGestureListener _listener;
		MotionEvent _down;

		public GestureDetector (Context context, IOnGestureListener listener) { _listener = listener; }

		public bool OnTouchEvent (MotionEvent e)
		{
			switch (e.Action) {
			case MotionEventActions.Down:
				_down = e;
				return _listener.OnDown (e);
			case MotionEventActions.Move:
				// Distances are measured from the down event; Android's GestureDetector gives them
				// since the previous scroll.
				return _down != null && _listener.OnScroll (_down, e, _down.GetX () - e.GetX (), _down.GetY () - e.GetY ());
			default:
				if (_down == null) return false;
				// Velocity is the straight line from down to up, at least 1 ms apart: 300 px in
				// 200 ms gives 1500 px/s, a fling. Android tracks velocity over all moves against
				// a density-scaled minimum.
				var secs = Math.Max (1, e.EventTime - _down.EventTime) / 1000f;
				float vx = (e.GetX () - _down.GetX ()) / secs, vy = (e.GetY () - _down.GetY ()) / secs;
				var down = _down;
				_down = null;
				return Math.Max (Math.Abs (vx), Math.Abs (vy)) > 50 ? _listener.OnFling (down, e, vx, vy) : _listener.OnSingleTapUp (e);
			}
		}

		public interface IOnGestureListener : Runtime.IJavaObject
		{
			bool OnDown (MotionEvent e);
			bool OnFling (MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
			void OnLongPress (MotionEvent e);
			bool OnScroll (MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
			void OnShowPress (MotionEvent e);
			bool OnSingleTapUp (MotionEvent e);
		}

		public class FlingEventArgs : EventArgs
		{
			public FlingEventArgs (bool handled, MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
			{
				Handled = handled; E1 = e1; E2 = e2; VelocityY = velocityY;
			}
			public bool Handled { get; set; }
			public MotionEvent E1 { get; }
			public MotionEvent E2 { get; }
			public float VelocityY { get; }
		}

		public class ScrollEventArgs : EventArgs
		{
			public ScrollEventArgs (bool handled, MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
			{
				Handled = handled;
			}
			public bool Handled { get; set; }
		}
	}
}

namespace Android.Views.Animations
{
	public class Animation : Java.Lang.Object
	{
		public int ResourceId { get; set; }
		public bool FillAfter { get; set; }
	}

	public static class AnimationUtils
	{
		public static Animation LoadAnimation (Context context, int id) => new Animation { ResourceId = id };
	}
}

namespace Android.Animation
{
	/// <summary>Animators jump to their last value when started: nothing is drawn, so there is nothing to tween.</summary>
	public class ValueAnimator : Java.Lang.Object
	{
		protected float [] Values;
		public Java.Lang.Object AnimatedValue { get; protected set; }
		public event EventHandler<AnimatorUpdateEventArgs> Update;
		public static ValueAnimator OfInt (params int [] values) => new ValueAnimator { Values = values.Select (v => (float)v).ToArray () };
		public ValueAnimator SetDuration (long duration) => this;
		public void RemoveAllUpdateListeners () => Update = null;

		public virtual void Start ()
		{
			AnimatedValue = new Java.Lang.Integer ((int)Values.Last ());
			Update?.Invoke (this, new AnimatorUpdateEventArgs (this));
		}

		public class AnimatorUpdateEventArgs : EventArgs
		{
			public AnimatorUpdateEventArgs (ValueAnimator animation) { Animation = animation; }
			public ValueAnimator Animation { get; }
		}
	}

	public class ObjectAnimator : ValueAnimator
	{
		Java.Lang.Object _target;
		string _property;

		public static ObjectAnimator OfFloat (Java.Lang.Object target, string propertyName, params float [] values) =>
			new ObjectAnimator { _target = target, _property = propertyName, Values = values };

		public new ObjectAnimator SetDuration (long duration) => this;

		public override void Start ()
		{
			var p = _target.GetType ().GetProperty (char.ToUpper (_property [0]) + _property.Substring (1));
			// Sets the property by reflection and raises no Update event, unlike Android's
			// ObjectAnimator, which calls update listeners.
			p?.SetValue (_target, Values.Last ());
		}
	}
}
