using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
	/// <summary>The app started by the launcher in its own process, on a fresh data dir, driven by typed lines.</summary>
	public sealed class Device : IDisposable
	{
		public static readonly string Root = FindRoot ();
		static readonly List<Process> Servers = new List<Process> ();
		readonly Process _p;
		readonly List<string> _out = new List<string> ();
		readonly HashSet<int> _used = new HashSet<int> ();
		public string DataDir { get; }

		static string FindRoot ()
		{
			var d = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists (Path.Combine (d, "Viewer.sln"))) d = Path.GetDirectoryName (d.TrimEnd ('/'));
			return d;
		}

		static string Bin (string project, string exe) => Directory.GetFiles (Path.Combine (Root, "stubs", project, "bin"), exe, SearchOption.AllDirectories).First ();

		/// <summary>Starts the server replacement on the port unless something already answers there.</summary>
		public static void EnsureServer (int port = 18090, string data = null)
		{
			lock (typeof (Device)) {
				try { new TcpClient ("127.0.0.1", port).Close (); return; } catch (SocketException) { }
				var p = Process.Start (new ProcessStartInfo ("mono", $"\"{Bin ("server", "Server.exe")}\" {port} \"{data ?? Path.Combine (Root, "stubs", "server", "data")}\" --until-stdin-closes") {
					UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true });
				Servers.Add (p);
				p.StandardOutput.ReadLine ();
				new Thread (() => { while (p.StandardOutput.ReadLine () != null) { } }) { IsBackground = true }.Start ();
			}
		}

		/// <summary>A server replacement of its own, on a free port, over a copy of the data that a test may change.</summary>
		public static int PrivateServer (out string data)
		{
			var source = Path.Combine (Root, "stubs", "server", "data");
			data = Path.Combine (Path.GetTempPath (), "server-" + Guid.NewGuid ().ToString ("N"));
			foreach (var f in Directory.GetFiles (source, "*", SearchOption.AllDirectories)) {
				var to = data + f.Substring (source.Length);
				Directory.CreateDirectory (Path.GetDirectoryName (to));
				File.Copy (f, to);
			}
			var free = new TcpListener (System.Net.IPAddress.Loopback, 0);
			free.Start ();
			var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
			free.Stop ();
			EnsureServer (port, data);
			return port;
		}

		/// <summary>Asset files given here replace the app's bundled ones (appinfo.xml, buildinfo.xml).</summary>
		public Device (Dictionary<string, string> assets = null, string dataDir = null)
		{
			EnsureServer ();
			DataDir = dataDir ?? Path.Combine (Path.GetTempPath (), "viewer-" + Guid.NewGuid ().ToString ("N"));
			var psi = new ProcessStartInfo ("mono", "\"" + Bin ("launcher", "Launcher.exe") + "\"") {
				UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
			};
			psi.EnvironmentVariables ["VIEWER_DATA"] = DataDir;
			if (assets != null) {
				var dir = Path.Combine (DataDir + "-assets");
				Directory.CreateDirectory (dir);
				foreach (var a in assets) File.WriteAllText (Path.Combine (dir, a.Key), a.Value);
				psi.EnvironmentVariables ["VIEWER_ASSETS"] = dir;
			}
			_p = Process.Start (psi);
			_p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_out) { _out.Add (e.Data); Monitor.PulseAll (_out); } };
			_p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.Add ("stderr: " + e.Data); };
			_p.BeginOutputReadLine ();
			_p.BeginErrorReadLine ();
		}

		/// <summary>A changed copy of a bundled asset.</summary>
		public static string Asset (string name, params (string, string) [] changes) =>
			changes.Aggregate (File.ReadAllText (Path.Combine (Root, "src", "Assets", name)), (s, c) => Regex.Replace (s, "<" + c.Item1 + ">.*?</" + c.Item1 + ">", "<" + c.Item1 + ">" + c.Item2 + "</" + c.Item1 + ">"));

		public void Type (string line) => _p.StandardInput.WriteLine (line);

		/// <summary>The index of the line WaitFor matched last.</summary>
		public int Last { get; private set; }

		/// <summary>Waits for an output line matching the pattern, one not matched before, and returns it.</summary>
		public string WaitFor (string pattern, int seconds = 20, int from = 0)
		{
			var re = new Regex (pattern);
			var end = DateTime.UtcNow.AddSeconds (seconds);
			lock (_out) {
				while (true) {
					for (int i = from; i < _out.Count; i++)
						if (!_used.Contains (i) && re.IsMatch (_out [i])) { _used.Add (i); Last = i; return _out [i]; }
					var left = end - DateTime.UtcNow;
					if (left <= TimeSpan.Zero) throw new Xunit.Sdk.XunitException ("No line matching " + pattern + " in:\n" + string.Join ("\n", _out));
					Monitor.Wait (_out, left);
				}
			}
		}

		/// <summary>True when a line matching the pattern appeared in the output so far (from the given line on).</summary>
		public bool Saw (string pattern, int from = 0) { lock (_out) return _out.Skip (from).Any (l => Regex.IsMatch (l, pattern)); }

		/// <summary>The screen print, once it shows what the pattern asks for.</summary>
		public string Screen (string pattern = "", int seconds = 20)
		{
			var end = DateTime.UtcNow.AddSeconds (seconds);
			while (true) {
				int start;
				lock (_out) start = _out.Count;
				Type ("screen");
				WaitFor ("^== ", 20, start);
				Thread.Sleep (100);
				string screen;
				lock (_out) screen = string.Join ("\n", _out.Skip (start).SkipWhile (l => !l.StartsWith ("== ")).TakeWhile ((l, i) => i == 0 || l.StartsWith ("  ")));
				if (Regex.IsMatch (screen, pattern, RegexOptions.Multiline)) return screen;
				if (DateTime.UtcNow > end) throw new Xunit.Sdk.XunitException ("Screen never matched " + pattern + ":\n" + screen);
				Thread.Sleep (300);
			}
		}

		/// <summary>The bundled settings moved to the single-tenant Clinic app (no cache, no analytics), with more changes.</summary>
		public static Dictionary<string, string> Clinic (params (string, string) [] more) => new Dictionary<string, string> {
			["appinfo.xml"] = Asset ("appinfo.xml", new [] { ("AppId", "2"), ("MemberId", "200"), ("AppType", "0"), ("IsMultiTenant", "false"),
				("CacheEnabledAndroid", "false"), ("EnableGATrackingIDAndroid", "false"), ("WebUrl", "http://127.0.0.1:18090/www/app2/index.html"),
				("FooterBaseUri", "http://127.0.0.1:18090/www/app2/footer.html") }.Concat (more).ToArray ()) };

		/// <summary>Starts the app and waits until MainActivity has loaded its first page.</summary>
		public static Device Started (Dictionary<string, string> assets = null)
		{
			var d = new Device (assets);
			d.WaitFor ("MainActivity: PageLoaded");
			return d;
		}

		public void Dispose ()
		{
			try {
				Type ("quit");
				if (!_p.WaitForExit (5000)) _p.Kill ();
			} catch (InvalidOperationException) { }
			lock (_out) Assert.DoesNotContain (_out, l => l.Contains ("FATAL EXCEPTION"));
		}
	}
}
