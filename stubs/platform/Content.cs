// Stand-in for the Android platform: Android.Content, Android.Content.PM, Android.Content.Res, Android.Net.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.OS;
using AndroidHost;

namespace Android.Content
{
	public enum FileCreationMode { Private = 0 }

	[Flags]
	public enum ActivityFlags { NoUserAction = 0x40000, ClearTop = 0x4000000, ClearTask = 0x8000, NewTask = 0x10000000 }

	public class ActivityNotFoundException : Java.Lang.Throwable
	{
		public ActivityNotFoundException (string message = null) : base (message) { }
	}

	public class DialogClickEventArgs : EventArgs { }

	/// <summary>The app's context; every context shares the host's data dir, assets and resources.</summary>
	public class Context : Java.Lang.Object
	{
		public const string ConnectivityService = "connectivity";
		public const string DownloadService = "download";
		public const string NotificationService = "notification";
		static readonly Dictionary<string, ISharedPreferences> _prefs = new Dictionary<string, ISharedPreferences> ();

		public Res.AssetManager Assets { get; } = new Res.AssetManager ();
		public Res.Resources Resources { get; } = new Res.Resources ();
		public PM.PackageManager PackageManager { get; } = new PM.PackageManager ();
		/// <summary>
		/// This is a fixed package name, unlike Android, which reports the installed app's own
		/// package.
		/// </summary>
		public string PackageName => "com.galdalin.touchapp";
		public virtual Context ApplicationContext => Application.Context;

		public Java.IO.File GetDir (string name, FileCreationMode mode)
		{
			var path = Path.Combine (Host.DataDir, "app_" + name);
			Directory.CreateDirectory (path);
			return new Java.IO.File (path);
		}

		public Java.Lang.Object GetSystemService (string name)
		{
			switch (name) {
			case ConnectivityService: return new Net.ConnectivityManager ();
			case DownloadService: return new DownloadManager ();
			case NotificationService: return new NotificationManager ();
			}
			return null;
		}

		public ISharedPreferences GetSharedPreferences (string name, FileCreationMode mode)
		{
			lock (_prefs) {
				if (!_prefs.TryGetValue (name, out var p))
					_prefs [name] = p = new SharedPreferences (Path.Combine (Host.DataDir, "shared_prefs", name + ".xml"));
				return p;
			}
		}

		public string GetString (int resId, params Java.Lang.Object [] args) => Resources.GetString (resId, args);

		public virtual void StartActivity (Intent intent) => ActivityManager.Start (this, intent, -1);
		public void StartActivity (Type type) => StartActivity (new Intent (this, type));
		public void SendBroadcast (Intent intent) => ActivityManager.Broadcast (this, intent);
		public void RegisterReceiver (BroadcastReceiver receiver, IntentFilter filter) => ActivityManager.Register (receiver, filter);
		public void UnregisterReceiver (BroadcastReceiver receiver) => ActivityManager.Unregister (receiver);
	}

	public class ContextWrapper : Context { }

	public class IntentFilter : Java.Lang.Object
	{
		public IntentFilter (string action) { Action = action; }
		public string Action { get; }
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive (Context context, Intent intent);
	}

	public interface ISharedPreferences
	{
		bool Contains (string key);
		int GetInt (string key, int defValue);
		long GetLong (string key, long defValue);
		bool GetBoolean (string key, bool defValue);
		string GetString (string key, string defValue);
		ISharedPreferencesEditor Edit ();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutInt (string key, int value);
		ISharedPreferencesEditor PutLong (string key, long value);
		ISharedPreferencesEditor PutBoolean (string key, bool value);
		ISharedPreferencesEditor PutString (string key, string value);
		ISharedPreferencesEditor PutStringSet (string key, ICollection<string> values);
		ISharedPreferencesEditor Remove (string key);
		bool Commit ();
	}

	/// <summary>Typed preferences kept in an XML file under the data dir, written on Commit.</summary>
	class SharedPreferences : ISharedPreferences
	{
		readonly string _path;
		readonly Dictionary<string, object> _values = new Dictionary<string, object> ();

		public SharedPreferences (string path)
		{
			_path = path;
			if (File.Exists (path))
				foreach (var e in XDocument.Load (path).Root.Elements ())
					_values [(string)e.Attribute ("name")] = e.Name == "int" ? int.Parse (e.Value) : e.Name == "long" ? long.Parse (e.Value)
						: e.Name == "boolean" ? bool.Parse (e.Value) : e.Name == "set" ? e.Elements ().Select (x => x.Value).ToList () : (object)e.Value;
		}

		/// <summary>
		/// A stored value of another type gives the default here, unlike Android, whose typed
		/// getters throw ClassCastException for it.
		/// </summary>
		T Get<T> (string key, T defValue) { lock (_values) return _values.TryGetValue (key, out var v) && v is T t ? t : defValue; }
		public bool Contains (string key) { lock (_values) return _values.ContainsKey (key); }
		public int GetInt (string key, int defValue) => Get (key, defValue);
		public long GetLong (string key, long defValue) => Get (key, defValue);
		public bool GetBoolean (string key, bool defValue) => Get (key, defValue);
		public string GetString (string key, string defValue) => Get (key, defValue);
		public ISharedPreferencesEditor Edit () => new Editor (this);

		static XElement Save (string key, object v) => v is List<string> set
			? new XElement ("set", new XAttribute ("name", key), set.Select (x => new XElement ("string", x)))
			: new XElement (v is int ? "int" : v is long ? "long" : v is bool ? "boolean" : "string", new XAttribute ("name", key), v);

		class Editor : ISharedPreferencesEditor
		{
			readonly SharedPreferences _p;
			readonly List<Action<Dictionary<string, object>>> _changes = new List<Action<Dictionary<string, object>>> ();
			public Editor (SharedPreferences p) { _p = p; }
			ISharedPreferencesEditor Put (string key, object value) { _changes.Add (d => d [key] = value); return this; }
			public ISharedPreferencesEditor PutInt (string key, int value) => Put (key, value);
			public ISharedPreferencesEditor PutLong (string key, long value) => Put (key, value);
			public ISharedPreferencesEditor PutBoolean (string key, bool value) => Put (key, value);
			/// <summary>
			/// A null value is stored as is here. A later read then gives the caller's default, and
			/// after the file is reloaded it gives an empty string. On Android, putString with null
			/// removes the key instead.
			/// </summary>
			public ISharedPreferencesEditor PutString (string key, string value) => Put (key, value);
			public ISharedPreferencesEditor PutStringSet (string key, ICollection<string> values) => Put (key, values.ToList ());
			public ISharedPreferencesEditor Remove (string key) { _changes.Add (d => d.Remove (key)); return this; }
			public bool Commit ()
			{
				lock (_p._values) {
					_changes.ForEach (c => c (_p._values));
					Directory.CreateDirectory (Path.GetDirectoryName (_p._path));
					new XElement ("map", _p._values.Select (kv => Save (kv.Key, kv.Value))).Save (_p._path);
				}
				// This always returns true, and a failed write throws instead; Android's commit
				// returns false when the write fails.
				return true;
			}
		}
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
		public const string CategoryOpenable = "android.intent.category.OPENABLE";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraTitle = "android.intent.extra.TITLE";

		public Intent () { }
		public Intent (Context context, Type type) { Component = type; }
		public Intent (string action) { Action = action; }
		public Intent (string action, Net.Uri uri) { Action = action; Data = uri; }

		public Type Component { get; set; }
		public string Action { get; set; }
		public string Type { get; private set; }
		public Net.Uri Data { get; set; }
		public ActivityFlags Flags { get; private set; }
		public List<string> Categories { get; } = new List<string> ();
		public Intent Inner { get; private set; }
		Bundle _extras;
		public Bundle Extras => _extras;
		Bundle E => _extras ?? (_extras = new Bundle ());

		public Intent PutExtra (string name, string value) { E.PutString (name, value); return this; }
		public Intent PutExtra (string name, int value) { E.Put (name, value); return this; }
		public Intent PutExtra (string name, bool value) { E.Put (name, value); return this; }
		public int GetIntExtra (string name, int defaultValue) => _extras?.Get (name) is int i ? i : defaultValue;
		public string GetStringExtra (string name) => _extras?.GetString (name);
		public Intent AddFlags (ActivityFlags flags) { Flags |= flags; return this; }
		public Intent AddCategory (string category) { Categories.Add (category); return this; }
		public Intent SetType (string type) { Type = type; return this; }

		public static Intent CreateChooser (Intent target, string title)
		{
			var i = new Intent (ActionChooser) { Inner = target };
			i.PutExtra (ExtraTitle, title);
			return i;
		}

		/// <summary>
		/// For a chooser, this shows the wrapped target's action and data, without the "Intent"
		/// prefix. It also lists every extra except the title with its value. Android prints the
		/// chooser action itself and shows extras only as "(has extras)".
		/// </summary>
		public override string ToString ()
		{
			var target = Inner ?? this;
			var parts = new List<string> { "act=" + (target.Action ?? Component?.Name) };
			if (target.Data != null) parts.Add ("dat=" + target.Data);
			if (target.Type != null) parts.Add ("typ=" + target.Type);
			if (target.Extras != null) parts.AddRange (target.Extras.KeySet ().Where (k => k != ExtraTitle).Select (k => k + "=" + target.Extras.Get (k)));
			return "{ " + string.Join (" ", parts) + " }";
		}
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges { Orientation = 0x80, KeyboardHidden = 0x20, ScreenSize = 0x400 }
	public enum LaunchMode { SingleTask = 2 }
	public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
	public enum Permission { Granted = 0 }
	[Flags]
	public enum PackageInfoFlags { None = 0 }

	public class ApplicationInfo : Java.Lang.Object
	{
		public string Label { get; set; }
	}

	public class PackageManager : Java.Lang.Object
	{
		/// <summary>
		/// Any package name gives an info here, labelled with the app_name string or, without one,
		/// the name itself; Android throws NameNotFoundException for a package that isn't
		/// installed.
		/// </summary>
		public ApplicationInfo GetApplicationInfo (string packageName, PackageInfoFlags flags) =>
			new ApplicationInfo { Label = Res.Resources.Strings.TryGetValue ("app_name", out var n) ? n : packageName };
		public string GetApplicationLabel (ApplicationInfo info) => info.Label;
	}
}

namespace Android.Content.Res
{
	/// <summary>The app's Assets folder, with an optional overlay folder taking priority.</summary>
	public class AssetManager : Java.Lang.Object
	{
		public Stream Open (string fileName)
		{
			if (Host.AssetsOverlay != null && File.Exists (Path.Combine (Host.AssetsOverlay, fileName)))
				return File.OpenRead (Path.Combine (Host.AssetsOverlay, fileName));
			return File.OpenRead (Path.Combine (Host.AppDir, "Assets", fileName));
		}
	}

	public class Resources : Java.Lang.Object
	{
		static Dictionary<string, string> _strings;
		/// <summary>
		/// Only \' is unescaped here. Android's resource compiler also handles other escapes such
		/// as \n and \", and strips enclosing quotes.
		/// </summary>
		public static Dictionary<string, string> Strings => _strings ?? (_strings = XDocument.Load (Host.ResFile ("values", "strings")).Root
			.Elements ("string").ToDictionary (e => (string)e.Attribute ("name"), e => e.Value.Replace ("\\'", "'")));

		public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics ();

		public Graphics.Drawables.Drawable GetDrawable (int id) => new Graphics.Drawables.Drawable { ResourceId = id };

		/// <summary>Strings from values/strings.xml; Android's %1$s / %s placeholders take the arguments in order.</summary>
		public string GetString (int id, params Java.Lang.Object [] args)
		{
			var s = Strings [Host.ResName ("String", id)];
			int n = 0;
			// Only %s, %d and %N$s or %N$d with a single-digit N are replaced here; %% and other
			// format codes stay as written. A null argument becomes empty text, where Android's
			// String.format prints "null". A placeholder with no matching argument throws here,
			// while Android's getString(id) without arguments returns the text with its
			// placeholders.
			return System.Text.RegularExpressions.Regex.Replace (s, @"%(\d\$)?[sd]", m => args [m.Groups [1].Success ? m.Value [1] - '1' : n++]?.ToString ());
		}
	}
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object
	{
		readonly string _value;
		Uri (string value) { _value = value; }
		public static Uri Parse (string uriString) => new Uri (uriString);
		public override string ToString () => _value;
	}

	public class NetworkInfo : Java.Lang.Object
	{
		public bool IsConnectedOrConnecting => true;
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";
		public NetworkInfo ActiveNetworkInfo => Host.NetworkAvailable ? new NetworkInfo () : null;
	}
}

namespace Android.Net.Http
{
	public class SslError : Java.Lang.Object
	{
		public SslError (string url) { Url = url; }
		public string Url { get; }
	}
}
