// The start: the host's part of a device. Sets up the stand-in application context, starts the app's
// launcher activity, runs the main looper, and hands typed lines from standard input to the app.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using AndroidHost;

static class Program
{
	static int Main (string [] args)
	{
		var appDir = AppDomain.CurrentDomain.BaseDirectory;
		var dataDir = Environment.GetEnvironmentVariable ("VIEWER_DATA") ?? Path.Combine (appDir, "data");
		var app = Assembly.Load ("GaldaLin.TouchApp.Viewer");
		Host.Init (app, appDir, dataDir, Environment.GetEnvironmentVariable ("VIEWER_ASSETS"));
		var launcher = app.GetTypes ().First (t => t.GetCustomAttribute<ActivityAttribute> ()?.MainLauncher == true);
		MainLooper.Post (() => ActivityManager.Start (Host.Context, new Intent (Host.Context, launcher), -1));
		new Thread (ReadInput) { IsBackground = true }.Start ();
		MainLooper.Loop ();
		return Host.Crashes.Count == 0 ? 0 : 1;
	}

	static void ReadInput ()
	{
		string line;
		while ((line = Console.ReadLine ()) != null && line.Trim () != "quit") {
			line = line.Trim ();
			try {
				if (line.StartsWith ("wait ")) {
					Thread.Sleep (int.Parse (line.Substring (5)));
					continue;
				}
				string output = null;
				MainLooper.Send (() => output = Commands.Run (line));
				if (output != null)
					lock (Android.Util.Log.Lock) Console.WriteLine (output);
			} catch (Exception e) {
				lock (Android.Util.Log.Lock) Console.WriteLine ("error: " + e.Message);
			}
		}
		MainLooper.Post (MainLooper.Quit);
	}
}
