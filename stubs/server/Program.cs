// Replacement of the app's back end, which can't be had: the REST API v2 (tenants, app info, push logs),
// the app info SOAP web service, and the static pages, icons and splash images the data name. Every
// answer is computed from the request and the data files, read again on each request; "{base}" ("{sbase}") in
// them stands for this server's own address (over https).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Program
{
	const int PageSize = 5;
	static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Tns = "http://tempuri.org/";
	static string _data, _base;

	static void Main (string [] args)
	{
		var port = args.Length > 0 ? int.Parse (args [0]) : 18090;
		_data = args.Length > 1 ? args [1] : Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "data");
		_base = "http://127.0.0.1:" + port;
		if (args.Length > 2 && args [2] == "--until-stdin-closes")
			new System.Threading.Thread (() => { Console.In.ReadToEnd (); Environment.Exit (0); }) { IsBackground = true }.Start ();
		var listener = new HttpListener ();
		listener.Prefixes.Add (_base + "/");
		listener.Start ();
		Console.WriteLine ("Server listening on " + _base);
		while (true) {
			var ctx = listener.GetContext ();
			System.Threading.Tasks.Task.Run (() => Handle (ctx));
		}
	}

	static string Read (string file) => File.ReadAllText (Path.Combine (_data, file)).Replace ("{base}", _base).Replace ("{sbase}", _base.Replace ("http:", "https:"));
	static IEnumerable<XElement> Apps => XDocument.Parse (Read ("apps.xml")).Root.Elements ("App");
	static JArray Tenants (int appId) => new JArray (((JArray)JToken.Parse (Read ("tenants.json"))).Where (t => (int)t ["AppId"] == appId));

	static void Handle (HttpListenerContext ctx)
	{
		var req = ctx.Request;
		int status = 200;
		string type = "application/json", body;
		byte [] bytes = null;
		try {
			var path = req.Url.AbsolutePath.Trim ('/').Split ('/');
			if (req.HttpMethod == "POST" && path [0] == "Data.asmx") {
				type = "text/xml; charset=utf-8";
				body = SoapCall (XDocument.Load (req.InputStream));
			} else if (path [0] == "www") {
				var file = Path.Combine (new [] { _data }.Concat (path).ToArray ());
				if (!File.Exists (file)) throw new FileNotFoundException ();
				type = MimeType (file);
				if (type.StartsWith ("text/")) body = Read (Path.Combine (path)); else { body = null; bytes = File.ReadAllBytes (file); }
			} else if (path.Length >= 4 && path [0] == "v1.0" && path [1] == "ta" && path [2] == "apps") {
				var appId = int.Parse (path [3]);
				if (path.Length > 4 && path [4] == "pushlogs")
					body = PushLogs (appId, (req.QueryString.GetValues ("tenant") ?? new string [0]).Select (int.Parse)).ToString ();
				else if (req.Headers ["Authorization"] != "Bearer " + (string)Apps.FirstOrDefault (a => (int)a.Element ("AppInfo").Element ("AppId") == appId)?.Element ("ApiToken")) {
					status = 401;
					body = "{\"Message\":\"Authorization has been denied for this request.\"}";
				} else if (path.Length == 4) {
					var app = Apps.First (a => (int)a.Element ("AppInfo").Element ("AppId") == appId);
					body = new JObject { ["AppInfo"] = new JObject { ["Id"] = appId, ["Name"] = (string)app.Element ("Name"), ["Url"] = (string)app.Element ("AppInfo").Element ("WebUrl") } }.ToString ();
				} else if (path.Length == 6)
					body = (Tenants (appId).FirstOrDefault (t => (int)t ["Id"] == int.Parse (path [5])) ?? throw new FileNotFoundException ()).ToString ();
				else
					body = TenantQuery (appId, req.QueryString ["page"], req.QueryString ["keyword"]);
			} else if (path.Length == 6 && path [0] == "pushlogs" && path [3] == "logs")
				body = (PushLogs (int.Parse (path [2]), null, true).FirstOrDefault (l => (int)l ["Id"] == int.Parse (path [4])) ?? throw new FileNotFoundException ()).ToString ();
			else throw new FileNotFoundException ();
		} catch (FileNotFoundException) {
			status = 404;
			body = "{\"Message\":\"Not found\"}";
		} catch (Exception e) {
			status = 500;
			body = "{\"Message\":" + JsonConvert.ToString (e.Message) + "}";
		}
		try {
			Console.WriteLine ("{0} {1} {2}", req.HttpMethod, req.RawUrl, status);
		} catch (IOException) {
			// Whoever read the log is gone; the requests still get their answers.
		}
		bytes = bytes ?? Encoding.UTF8.GetBytes (body);
		ctx.Response.StatusCode = status;
		ctx.Response.ContentType = type;
		ctx.Response.ContentLength64 = bytes.Length;
		if (req.HttpMethod != "HEAD") ctx.Response.OutputStream.Write (bytes, 0, bytes.Length);
		ctx.Response.Close ();
	}

	static string MimeType (string file)
	{
		switch (Path.GetExtension (file)) {
		case ".html": return "text/html";
		case ".png": return "image/png";
		case ".mp4": return "video/mp4";
		case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
		case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
		case ".pdf": return "application/pdf";
		default: return "application/octet-stream";
		}
	}

	/// <summary>Pages hold the visible tenants in display order; a keyword finds any tenant whose name contains it.</summary>
	static string TenantQuery (int appId, string page, string keyword)
	{
		var all = Tenants (appId);
		if (keyword != null)
			return new JArray (all.Where (t => ((string)t ["DisplayName"]).IndexOf (keyword, StringComparison.OrdinalIgnoreCase) >= 0)).ToString ();
		if (page == null)
			return all.ToString ();
		var visible = all.Where (t => !(bool)t ["Hidden"]).OrderBy (t => (int)t ["DisplayOrder"]).ToList ();
		return new JObject {
			["Tenant"] = new JArray (visible.Skip (int.Parse (page) * PageSize).Take (PageSize)),
			["PageNum"] = (visible.Count + PageSize - 1) / PageSize,
			["TenantCount"] = all.Count,
			["NonHiddenCount"] = visible.Count,
		}.ToString ();
	}

	/// <summary>The app's own messages and those of the tenants asked for; dates are kept as days before today.</summary>
	static JArray PushLogs (int appId, IEnumerable<int> tenants, bool any = false)
	{
		var ids = tenants?.ToList () ?? new List<int> ();
		var logs = ((JArray)JToken.Parse (Read ("pushlogs.json"))).Where (l => (int)l ["AppId"] == appId
			&& (any || l ["TenantId"].Type == JTokenType.Null || ids.Contains ((int)l ["TenantId"])));
		return new JArray (logs.Select (l => {
			var o = (JObject)l.DeepClone ();
			o ["DateSent"] = DateTime.UtcNow.Date.AddHours (9).AddDays (-(int)o ["DaysAgo"]);
			o.Remove ("DaysAgo");
			return o;
		}));
	}

	/// <summary>GetAppInfo (a preview: owner's e-mail and app id), GetAppInfo2 (member and app id) and InfoObj.</summary>
	static string SoapCall (XDocument request)
	{
		var call = request.Root.Element (Soap + "Body").Elements ().First ();
		string Arg (string name) => (string)call.Element (Tns + name);
		var app = Apps.FirstOrDefault (a => {
			var info = a.Element ("AppInfo");
			return (string)info.Element ("AppId") == Arg ("appId") && (call.Name.LocalName == "GetAppInfo2"
				? (string)info.Element ("MemberId") == Arg ("memberId")
				: string.Equals ((string)a.Element ("Email"), Arg ("email"), StringComparison.OrdinalIgnoreCase));
		});
		if (call.Name.LocalName == "GetAppInfo" && app != null && (string)app.Element ("AppInfo").Element ("CanPreview") != "true")
			app = null;
		XElement result;
		if (call.Name.LocalName == "InfoObj")
			result = app == null ? null : new XElement (Tns + "InfoObjResult",
				new XElement (Tns + "AppId", (string)app.Element ("AppInfo").Element ("AppId")),
				new XElement (Tns + "Name", (string)app.Element ("Name")),
				new XElement (Tns + "WebUrl", (string)app.Element ("AppInfo").Element ("WebUrl")),
				new XElement (Tns + "IsActive", (string)app.Element ("AppInfo").Element ("IsActive")));
		else
			result = new XElement (Tns + call.Name.LocalName + "Result", app == null ? null
				: new XElement (Tns + "App", app.Element ("AppInfo").Elements ().Select (e => new XElement (Tns + e.Name.LocalName, e.Value))));
		return new XDocument (new XElement (Soap + "Envelope", new XAttribute (XNamespace.Xmlns + "soap", Soap),
			new XElement (Soap + "Body", new XElement (Tns + call.Name.LocalName + "Response", result)))).ToString ();
	}
}
