// Stand-in for the Android platform: Android.Widget and Android.Graphics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using AndroidHost;

namespace Android.Widget
{
	public enum Orientation { Vertical = 1 }
	public enum LayoutRules { CenterInParent = 13 }
	public enum ToastLength { Short = 0, Long = 1 }

	public class TextView : View
	{
		public TextView (Context context) : base (context) { }
		/// <summary>
		/// The attributes are ignored in this stub, unlike Android, where layout XML attributes
		/// such as the text are applied to the view.
		/// </summary>
		public TextView (Context context, IAttributeSet attrs) : base (context) { }
		public string Text { get; set; }
		public GravityFlags Gravity { get; set; }
		public void SetText (int resid) => Text = Context.GetString (resid);
		public override string Describe () => Text;
	}

	public class EditText : TextView
	{
		public EditText (Context context) : base (context) { }
		public EditText (Context context, IAttributeSet attrs) : base (context) { }
	}

	public class Button : TextView
	{
		public Button (Context context) : base (context) { }
		public Button (Context context, IAttributeSet attrs) : base (context) { }
	}

	public class CheckBox : Button
	{
		public CheckBox (Context context) : base (context) { }
		public CheckBox (Context context, IAttributeSet attrs) : base (context) { }
	}

	public class ImageView : View
	{
		public ImageView (Context context) : base (context) { }
		public ImageView (Context context, IAttributeSet attrs) : base (context) { }
		public string Image { get; private set; }
		public void SetImageBitmap (Bitmap bm) => Image = bm == null ? null : "bitmap " + bm.Width + "x" + bm.Height;
		public void SetImageDrawable (Graphics.Drawables.Drawable drawable) =>
			Image = drawable == null ? null : drawable.ResourceId != 0 ? Host.ResName ("Drawable", drawable.ResourceId) : "bitmap " + drawable.IntrinsicWidth + "x" + drawable.IntrinsicHeight;
		public void SetImageResource (int resId) => Image = Host.ResName ("Drawable", resId);
		public override string Describe () => Image == null ? null : "<" + Image + ">";
	}

	public class ImageButton : ImageView
	{
		public ImageButton (Context context) : base (context) { }
		public ImageButton (Context context, IAttributeSet attrs) : base (context) { }
	}

	public class ProgressBar : View
	{
		public ProgressBar (Context context) : base (context) { }
		public ProgressBar (Context context, IAttributeSet attrs) : base (context) { }
		/// <summary>
		/// Any value is kept as set, unlike Android, which clamps progress to the bar's range.
		/// </summary>
		public int Progress { get; set; }
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout (Context context) : base (context) { }
		public LinearLayout (Context context, IAttributeSet attrs) : base (context) { }
		public Orientation Orientation { get; set; }
		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams (int width, int height) : base (width, height) { }
			public GravityFlags Gravity { get; set; }
		}
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout (Context context) : base (context) { }
		public FrameLayout (Context context, IAttributeSet attrs) : base (context) { }
		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams (int width, int height) : base (width, height) { }
			/// <summary>
			/// The gravity is dropped here, unlike Android, which stores it in the layout params.
			/// </summary>
			public LayoutParams (int width, int height, GravityFlags gravity) : base (width, height) { }
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout (Context context) : base (context) { }
		public RelativeLayout (Context context, IAttributeSet attrs) : base (context) { }
		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams (int width, int height) : base (width, height) { }
			/// <summary>
			/// Rules are ignored in this stub, unlike Android, which uses them to place the view
			/// within its parent.
			/// </summary>
			public void AddRule (LayoutRules verb) { }
		}
	}

	public class ViewAnimator : FrameLayout
	{
		public ViewAnimator (Context context) : base (context) { }
		public ViewAnimator (Context context, IAttributeSet attrs) : base (context) { }
		public Views.Animations.Animation InAnimation { get; set; }
		public Views.Animations.Animation OutAnimation { get; set; }
	}

	public class ViewSwitcher : ViewAnimator
	{
		public ViewSwitcher (Context context) : base (context) { }
		public ViewSwitcher (Context context, IAttributeSet attrs) : base (context) { }
		public interface IViewFactory : Runtime.IJavaObject { View MakeView (); }
		public void SetFactory (IViewFactory factory) { AddView (factory.MakeView ()); AddView (factory.MakeView ()); }
	}

	/// <summary>Shows each new image in the view that was hidden, as the real switcher alternates its two views.</summary>
	public class ImageSwitcher : ViewSwitcher
	{
		public ImageSwitcher (Context context) : base (context) { }
		public ImageSwitcher (Context context, IAttributeSet attrs) : base (context) { }
		int _shown = -1;
		public void SetImageResource (int resid)
		{
			_shown = (_shown + 1) % ChildCount;
			for (int i = 0; i < ChildCount; i++) GetChildAt (i).Visibility = i == _shown ? ViewStates.Visible : ViewStates.Gone;
			((ImageView)GetChildAt (_shown)).SetImageResource (resid);
		}
	}

	public class Toast : Java.Lang.Object
	{
		readonly string _text;
		Toast (string text) { _text = text; }
		public static Toast MakeText (Context context, string text, ToastLength duration) => new Toast (text);
		/// <summary>
		/// Gravity and offsets are ignored, and MakeText drops the duration, unlike Android, which
		/// uses both when it shows the toast.
		/// </summary>
		public void SetGravity (GravityFlags gravity, int xOffset, int yOffset) { }
		public void Show () => Host.Record ("Toast", _text, Host.Toasts);
	}

	public interface IListAdapter : Runtime.IJavaObject
	{
		int Count { get; }
		long GetItemId (int position);
		View GetView (int position, View convertView, ViewGroup parent);
	}

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
	{
		internal event Action Changed;
		public abstract int Count { get; }
		public abstract long GetItemId (int position);
		public abstract View GetView (int position, View convertView, ViewGroup parent);
		public virtual bool HasStableIds => false;
		public void NotifyDataSetChanged () => Changed?.Invoke ();
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this [int position] { get; }
	}

	public class AdapterView : ViewGroup
	{
		public AdapterView (Context context) : base (context) { }
		public AdapterView (Context context, IAttributeSet attrs) : base (context) { }
		public event EventHandler<ItemClickEventArgs> ItemClick;
		protected void OnItemClick (View view, int position, long id) => ItemClick?.Invoke (this, new ItemClickEventArgs (this, view, position, id));

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs (AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class AdapterContextMenuInfo : Java.Lang.Object, IContextMenuContextMenuInfo
		{
			public AdapterContextMenuInfo (View targetView, int position, long id) { TargetView = targetView; Position = position; Id = id; }
			public View TargetView { get; }
			public int Position { get; }
			public long Id { get; }
		}
	}

	/// <summary>Every row is on screen: rows are bound from the adapter when first looked at after a change, then the footers.
	/// A rebind hands each position's old row view back to the adapter, as a scrolling list recycles them; a new adapter gets none.</summary>
	public class ListView : AdapterView
	{
		public ListView (Context context) : base (context) { }
		public ListView (Context context, IAttributeSet attrs) : base (context) { }
		readonly List<View> _footers = new List<View> ();
		IListAdapter _adapter;
		bool _dirty;
		int _rows;

		public IListAdapter Adapter {
			get => _adapter;
			set {
				if (_adapter is BaseAdapter old) old.Changed -= MarkDirty;
				_adapter = value;
				_rows = 0;
				if (_adapter is BaseAdapter a) a.Changed += MarkDirty;
				MarkDirty ();
			}
		}

		void MarkDirty () => _dirty = true;
		/// <summary>
		/// Every row counts as visible, so the first position is always 0 and the last is the final
		/// footer, unlike Android, which counts only the rows on screen.
		/// </summary>
		public int FirstVisiblePosition => 0;
		public int LastVisiblePosition => (_adapter?.Count ?? 0) + _footers.Count - 1;
		public void AddFooterView (View v) { _footers.Add (v); MarkDirty (); }
		public bool RemoveFooterView (View v) { MarkDirty (); return _footers.Remove (v); }

		public override IEnumerable<View> Children {
			get {
				if (_dirty) {
					_dirty = false;
					var old = base.Children.Take (_rows).ToList ();
					RemoveAllViews ();
					_rows = _adapter?.Count ?? 0;
					for (int i = 0; i < _rows; i++) AddView (_adapter.GetView (i, i < old.Count ? old [i] : null, this));
					foreach (var f in _footers) AddView (f);
				}
				return base.Children;
			}
		}

		internal override View Find (int id) { var _ = Children; return base.Find (id); }

		/// <summary>A tap on a row: a footer handles its own click, a row raises ItemClick.</summary>
		public void PerformItemClick (int position)
		{
			var rows = Children.ToList ();
			if (position >= _adapter.Count) { rows [position].PerformClick (); return; }
			OnItemClick (rows [position], position, _adapter.GetItemId (position));
		}

		public View RowAt (int position) => Children.ElementAt (position);
	}
}

namespace Android.Graphics
{
	/// <summary>Keeps only an image's size, read from a PNG, GIF or JPEG header; nothing is drawn.</summary>
	public class Bitmap : Java.Lang.Object
	{
		public Bitmap (int width, int height) { Width = width; Height = height; }
		public int Width { get; }
		public int Height { get; }
		public static Bitmap CreateScaledBitmap (Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap (dstWidth, dstHeight);
	}

	public static class BitmapFactory
	{
		public static Bitmap DecodeStream (Stream stream)
		{
			using (var ms = new MemoryStream ()) {
				stream.CopyTo (ms);
				var b = ms.ToArray ();
				return DecodeByteArray (b, 0, b.Length);
			}
		}

		public static Bitmap DecodeFile (string pathName) => File.Exists (pathName) ? DecodeStream (File.OpenRead (pathName)) : null;

		public static Bitmap DecodeByteArray (byte [] data, int offset, int length)
		{
			var d = data.Skip (offset).Take (length).ToArray ();
			int Be (int i, int n) => Enumerable.Range (i, n).Aggregate (0, (a, k) => a << 8 | d [k]);
			// Formats other than these three give null here, unlike Android, which also decodes
			// formats such as WebP and BMP.
			if (d.Length > 24 && d [0] == 0x89 && d [1] == 'P')
				return new Bitmap (Be (16, 4), Be (20, 4));
			if (d.Length > 10 && d [0] == 'G' && d [1] == 'I')
				return new Bitmap (d [6] | d [7] << 8, d [8] | d [9] << 8);
			for (int i = 2; d.Length > 2 && d [0] == 0xFF && d [1] == 0xD8 && i + 9 < d.Length; i += 2 + Be (i + 2, 2))
				if (d [i + 1] >= 0xC0 && d [i + 1] <= 0xC3)
					return new Bitmap (Be (i + 7, 2), Be (i + 5, 2));
			return null;
		}
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object
	{
		public int ResourceId { get; set; }
		public virtual int IntrinsicHeight => 0;
		public virtual int IntrinsicWidth => 0;
	}

	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable (Content.Res.Resources res, Bitmap bitmap) { Bitmap = bitmap; }
		public Bitmap Bitmap { get; }
		public override int IntrinsicHeight => Bitmap?.Height ?? 0;
		public override int IntrinsicWidth => Bitmap?.Width ?? 0;
	}
}
