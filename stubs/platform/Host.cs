// Stand-in for the Android platform: the host's part (main looper, activity manager, app resources, recorded output).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Util;

namespace AndroidHost
{
	/// <summary>The one UI thread: a queue of actions with a SynchronizationContext that posts to it.</summary>
	public static class MainLooper
	{
		static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action> ();
		public static Thread Thread { get; private set; }
		public static bool IsMain => Thread.CurrentThread == Thread;

		public static void Post (Action action) => _queue.Add (action);

		/// <summary>Runs an action on the UI thread and waits for it.</summary>
		public static void Send (Action action)
		{
			if (IsMain) { action (); return; }
			using (var done = new ManualResetEventSlim ()) {
				Exception error = null;
				Post (() => { try { action (); } catch (Exception e) { error = e; } finally { done.Set (); } });
				done.Wait ();
				if (error != null) throw error;
			}
		}

		public static void Loop ()
		{
			Thread = Thread.CurrentThread;
			SynchronizationContext.SetSynchronizationContext (new UiContext ());
			foreach (var action in _queue.GetConsumingEnumerable ()) {
				try {
					// An uncaught exception is recorded and the loop goes on, while on Android it
					// ends the app process.
					action ();
				} catch (Exception e) {
					Host.Crashes.Add (e);
					Log.Error ("AndroidRuntime", "FATAL EXCEPTION: main " + e);
				}
			}
		}

		public static void Quit () => _queue.CompleteAdding ();

		class UiContext : SynchronizationContext
		{
			public override void Post (SendOrPostCallback d, object state) => MainLooper.Post (() => d (state));
			public override void Send (SendOrPostCallback d, object state) => MainLooper.Send (() => d (state));
			public override SynchronizationContext CreateCopy () => this;
		}
	}

	/// <summary>The device: app files, the network switch, and what the app showed (toasts, dialogs, notifications).</summary>
	public static class Host
	{
		public static string AppDir { get; private set; }
		public static string DataDir { get; private set; }
		public static string AssetsOverlay { get; private set; }
		public static Assembly App { get; private set; }
		public static Application Context { get; private set; }
		public static volatile bool NetworkAvailable = true;
		public static readonly List<Exception> Crashes = new List<Exception> ();
		public static readonly List<string> Toasts = new List<string> ();
		public static readonly List<Notification> Notifications = new List<Notification> ();
		public static Android.Support.V7.App.AlertDialog Dialog;

		public static void Init (Assembly app, string appDir, string dataDir, string assetsOverlay = null)
		{
			App = app; AppDir = appDir; DataDir = dataDir; AssetsOverlay = assetsOverlay;
			Directory.CreateDirectory (dataDir);
			// The device's HTTP stack has no two-connections-a-host limit.
			System.Net.ServicePointManager.DefaultConnectionLimit = 64;
			Context = new Application ();
			Application.Context = Context;
		}

		public static void SetNetwork (bool on)
		{
			NetworkAvailable = on;
			Log.Info ("ConnectivityService", "network " + (on ? "connected" : "disconnected"));
			MainLooper.Post (() => ActivityManager.Broadcast (Context, new Intent (Android.Net.ConnectivityManager.ConnectivityAction)));
		}

		public static void Record (string tag, string what, List<string> list = null)
		{
			lock (Crashes) list?.Add (what);
			Log.Info (tag, what);
		}

		public static Type FindType (string name)
		{
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies ()) {
				Type [] types;
				try { types = asm.GetTypes (); } catch (ReflectionTypeLoadException e) { types = e.Types.Where (t => t != null).ToArray (); }
				var t = types.FirstOrDefault (x => string.Equals (x.FullName, name, StringComparison.OrdinalIgnoreCase)
					|| (!name.Contains (".") && x.Name == name && x.Namespace != null && x.Namespace.StartsWith ("Android.")));
				if (t != null) return t;
			}
			return null;
		}

		static Type Res (string kind) => App.GetTypes ().First (t => t.Name == "Resource" && t.DeclaringType == null).GetNestedType (kind);

		public static int ResId (string kind, string name)
		{
			var f = Res (kind)?.GetField (name);
			return f == null ? 0 : (int)f.GetRawConstantValue ();
		}

		public static string ResName (string kind, int id) =>
			Res (kind)?.GetFields ().FirstOrDefault (f => (int)f.GetRawConstantValue () == id)?.Name;

		public static string ResFile (string dir, string name) => Path.Combine (AppDir, "Resources", dir, name + ".xml");
	}
}
