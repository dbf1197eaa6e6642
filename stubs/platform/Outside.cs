// Stand-ins for outside services that can't be had here: Gcm.Client (push registration and delivery),
// Azure Notification Hubs, ShortcutBadger (the launcher badge), Google Analytics (records hits), and
// SQLite.Net-PCL's API handed on to the served sqlite-net-pcl package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AndroidHost;
using Context = global::Android.Content.Context;
using Intent = global::Android.Content.Intent;

namespace Gcm.Client
{
	public static class Constants
	{
		public const string PERMISSION_GCM_INTENTS = "com.google.android.c2dm.permission.SEND";
		public const string INTENT_FROM_GCM_MESSAGE = "com.google.android.c2dm.intent.RECEIVE";
		public const string INTENT_FROM_GCM_REGISTRATION_CALLBACK = "com.google.android.c2dm.intent.REGISTRATION";
		public const string INTENT_FROM_GCM_LIBRARY_RETRY = "com.google.android.gcm.intent.RETRY";
		public const string EXTRA_REGISTRATION_ID = "registration_id";
	}

	/// <summary>Hands each GCM intent to the service on a worker thread, as an IntentService would.</summary>
	public abstract class GcmBroadcastReceiverBase<TService> : global::Android.Content.BroadcastReceiver where TService : GcmServiceBase
	{
		public override void OnReceive (Context context, Intent intent)
		{
			var service = Activator.CreateInstance<TService> ();
			Task.Run (() => {
				try { service.HandleIntent (context, intent); } catch (Exception e) { global::Android.Util.Log.Error ("GcmService", e.ToString ()); }
			});
		}
	}

	public abstract class GcmServiceBase : global::Android.App.IntentService
	{
		protected GcmServiceBase (params string [] senderIds) { }
		protected abstract void OnMessage (Context context, Intent intent);
		protected abstract void OnError (Context context, string errorId);
		protected abstract void OnRegistered (Context context, string registrationId);
		protected abstract void OnUnRegistered (Context context, string registrationId);

		internal void HandleIntent (Context context, Intent intent)
		{
			// Any intent that isn't a message is taken as a registration, so OnError and
			// OnUnRegistered are never called here; Gcm.Client calls them for error and
			// unregistration callbacks and also handles retry intents.
			if (intent.Action == Constants.INTENT_FROM_GCM_MESSAGE) OnMessage (context, intent);
			else OnRegistered (context, intent.Extras.GetString (Constants.EXTRA_REGISTRATION_ID));
		}
	}

	/// <summary>Registration gives the device a lasting id (kept in the data dir) and delivers it to the app's receiver.</summary>
	public static class GcmClient
	{
		static string IdFile => Path.Combine (Host.DataDir, "gcm_registration_id");
		/// <summary>
		/// Both checks do nothing here; in Gcm.Client they throw when the device can't use GCM or
		/// the manifest lacks what it needs.
		/// </summary>
		public static void CheckDevice (Context context) { }
		public static void CheckManifest (Context context) { }
		public static string GetRegistrationId (Context context) => File.Exists (IdFile) ? File.ReadAllText (IdFile) : "";
		public static bool IsRegistered (Context context) => GetRegistrationId (context) != "";

		public static void Register (Context context, params string [] senderIds)
		{
			if (senderIds.Length == 0 || senderIds.Any (string.IsNullOrWhiteSpace))
				throw new ArgumentException ("No GCM sender id");
			if (!IsRegistered (context)) File.WriteAllText (IdFile, "APA91-" + Guid.NewGuid ().ToString ("N"));
			Host.Record ("GCM", "registered with sender " + string.Join (",", senderIds));
			var callback = new Intent (Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK).PutExtra (Constants.EXTRA_REGISTRATION_ID, GetRegistrationId (context));
			Task.Run (() => context.SendBroadcast (callback));
		}
	}
}

namespace Microsoft.Azure.NotificationHubs.Android
{
	/// <summary>Logs each device's registration and its tags.</summary>
	public class NotificationHub
	{
		public NotificationHub (string notificationHubPath, string connectionString, Context context)
		{
			if (string.IsNullOrWhiteSpace (notificationHubPath) || string.IsNullOrWhiteSpace (connectionString))
				throw new ArgumentException ("Hub name and connection string are required");
		}

		public void Register (string pnsHandle, params string [] tags) =>
			Host.Record ("NotificationHub", "registered " + pnsHandle + " tags [" + string.Join (",", tags) + "]");

		public void UnregisterAll (string pnsHandle) => Host.Record ("NotificationHub", "unregistered " + pnsHandle);
	}
}

namespace ME.Leolin.Shortcutbadger
{
	public static class ShortcutBadger
	{
		/// <summary>
		/// Always reports success here; ShortcutBadger returns false when the launcher can't show a
		/// badge.
		/// </summary>
		public static bool ApplyCount (Context context, int badgeCount)
		{
			Host.Record ("ShortcutBadger", "badge " + badgeCount);
			return true;
		}
		public static bool RemoveCount (Context context) => ApplyCount (context, 0);
	}
}

namespace Android.Gms.Analytics
{
	public class GoogleAnalytics
	{
		public static GoogleAnalytics GetInstance (Context context) => new GoogleAnalytics ();
		public Tracker NewTracker (string trackingId) => new Tracker (trackingId);
	}

	/// <summary>Records each hit with the tracking id it was sent for.</summary>
	public class Tracker
	{
		readonly string _id;
		readonly Dictionary<string, string> _fields = new Dictionary<string, string> ();
		internal Tracker (string id) { _id = id; }
		public void Set (string key, string value) => _fields [key] = value;
		public void SetScreenName (string screenName) => Set ("&cd", screenName);

		public void Send (IDictionary<string, string> hit)
		{
			var all = _fields.Concat (hit).Select (kv => kv.Key + "=" + kv.Value);
			Host.Record ("Analytics", _id + " " + string.Join (" ", all));
		}
	}

	public static class HitBuilders
	{
		public class ScreenViewBuilder
		{
			public IDictionary<string, string> Build () => new Dictionary<string, string> { ["&t"] = "screenview" };
		}

		public class EventBuilder
		{
			readonly Dictionary<string, string> _d = new Dictionary<string, string> { ["&t"] = "event" };
			public EventBuilder SetCategory (string category) { _d ["&ec"] = category; return this; }
			public EventBuilder SetAction (string action) { _d ["&ea"] = action; return this; }
			public EventBuilder SetLabel (string label) { _d ["&el"] = label; return this; }
			public IDictionary<string, string> Build () => _d;
		}

		public class ExceptionBuilder
		{
			readonly Dictionary<string, string> _d = new Dictionary<string, string> { ["&t"] = "exception" };
			public ExceptionBuilder SetDescription (string description) { _d ["&exd"] = description; return this; }
			public ExceptionBuilder SetFatal (bool fatal) { _d ["&exf"] = fatal ? "1" : "0"; return this; }
			public IDictionary<string, string> Build () => _d;
		}
	}
}

namespace SQLite.Net.Interop
{
	public interface ISQLitePlatform { }
}

namespace SQLite.Net.Platform.XamarinAndroid
{
	public class SQLitePlatformAndroid : Interop.ISQLitePlatform { }
}

namespace SQLite.Net
{
	/// <summary>SQLite.Net-PCL's connection, handed on to sqlite-net-pcl's.</summary>
	public class SQLiteConnection : global::SQLite.SQLiteConnection
	{
		/// <summary>
		/// The platform argument is ignored here; SQLite.Net-PCL uses it to reach the native SQLite
		/// library.
		/// </summary>
		public SQLiteConnection (Interop.ISQLitePlatform sqlitePlatform, string databasePath) : base (databasePath) { }
	}
}
