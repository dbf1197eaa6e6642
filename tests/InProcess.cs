using System;
using System.IO;
using AndroidHost;
using GaldaLin.TouchApp.Viewer;

namespace Tests
{
	/// <summary>The app's classes in this process, on the host stand-in with a fresh data dir and the server replacement.</summary>
	static class InProcess
	{
		public static readonly string DataDir = Path.Combine (Path.GetTempPath (), "viewer-inproc-" + Guid.NewGuid ().ToString ("N"));

		static InProcess ()
		{
			Device.EnsureServer ();
			Host.Init (typeof (AppInfo).Assembly, AppDomain.CurrentDomain.BaseDirectory, DataDir);
		}

		public static void Init () { }
	}
}
