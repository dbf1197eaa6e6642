/*
 * Backs IPersistanceLayer with a private shared-preferences file named "app_prefs". Each read
 * fetches the preferences again. Edit wraps a platform editor whose Put and Remove calls chain and
 * store nothing until Commit. DateTime values are written and read as ticks, so both sides must
 * use the same key type.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// IPersistanceLayer over the platform's shared preferences. DateTime values are kept as ticks.
	/// </summary>
	class PersistentLayer : IPersistanceLayer
	{
		/// <summary>
		/// One shared instance, created once with the class.
		/// </summary>
		public static IPersistanceLayer Instance { get; } = new PersistentLayer ();

		static ISharedPreferences Prefs {
			// Fetched on every access; the file name and private mode are the same for every call.
			get { return Application.Context.GetSharedPreferences ("app_prefs", FileCreationMode.Private); }
		}

		public int GetInt (string key, int defVal)
		{
			return Prefs.GetInt (key, defVal);
		}

		public long GetLong (string key, long defVal)
		{
			return Prefs.GetLong (key, defVal);
		}

		public string GetString (string key, string defVal)
		{
			return Prefs.GetString (key, defVal);
		}

		public bool GetBool (string key, bool defVal)
		{
			return Prefs.GetBoolean (key, defVal);
		}

		public DateTime GetDateTime (string key, DateTime defVal)
		{
			// The default is passed in as ticks, so a missing key returns defVal unchanged; for
			// example, DateTime.MinValue goes in as 0. Kind is not stored, so a UTC value comes
			// back with Unspecified kind.
			return new DateTime (Prefs.GetLong (key, defVal.Ticks));
		}

		public bool HasKey (string key)
		{
			return Prefs.Contains (key);
		}

		public IPersistanceLayerEditor Edit ()
		{
			return new Editor (Prefs.Edit ());
		}

		class Editor : IPersistanceLayerEditor
		{
			readonly ISharedPreferencesEditor _edit;

			public Editor (ISharedPreferencesEditor edit)
			{
				_edit = edit;
			}

			public IPersistanceLayerEditor PutInt (string key, int val) { _edit.PutInt (key, val); return this; }
			public IPersistanceLayerEditor PutLong (string key, long val) { _edit.PutLong (key, val); return this; }
			public IPersistanceLayerEditor PutString (string key, string val) { _edit.PutString (key, val); return this; }
			public IPersistanceLayerEditor PutStringSet (string key, ICollection<string> values) { _edit.PutStringSet (key, values); return this; }
			public IPersistanceLayerEditor PutBool (string key, bool val) { _edit.PutBoolean (key, val); return this; }
			/// <summary>
			/// Stored as a long of ticks to match GetDateTime.
			/// </summary>
			public IPersistanceLayerEditor PutDateTime (string key, DateTime val) { _edit.PutLong (key, val.Ticks); return this; }
			public IPersistanceLayerEditor RemoveKey (string key) { _edit.Remove (key); return this; }
			/// <summary>
			/// Commit writes synchronously; its success flag is not passed on.
			/// </summary>
			public void Commit () { _edit.Commit (); }
		}
	}
}
