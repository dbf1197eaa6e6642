using System.IO;
using System.Xml.Serialization;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// The app's settings, kept as an XML document: bundled in Assets/appinfo.xml, saved under the
	/// data dir once the web service has been asked.
	/// </summary>
	public class AppInfo
	{
		public enum BuildType
		{
			Release,
			Preview,
		}

		static readonly XmlSerializer _serializer = new XmlSerializer (typeof (AppInfo));

		public BuildType Build { get; set; }
		public int AppId { get; set; }
		public int MemberId { get; set; }
		public int AppType { get; set; }
		public bool IsActive { get; set; }
		public bool CanPreview { get; set; }
		public bool IsMultiTenant { get; set; }
		public string WebUrl { get; set; }
		public string FooterBaseUri { get; set; }
		public string DisabledUri { get; set; }
		public string UserAgent { get; set; }
		public string Orientation { get; set; }
		public bool EnableZoom { get; set; }
		public bool EnableZoomUI { get; set; }
		public string SplashImgName { get; set; }
		public string ShareContent { get; set; }
		public string MultiTenantTitle { get; set; }
		public string TenantHeaderAppAlias { get; set; }
		public string MasterAppAlias { get; set; }
		public string MessagesAlias { get; set; }
		public string WalkThroughAlias { get; set; }
		public string ChooseTenantAlias { get; set; }
		public string ShareMessageAlias { get; set; }
		public bool ShowWalkThrough { get; set; }
		public bool ShowTourOnStart { get; set; }
		public bool ShowChooseTenant { get; set; }
		public bool EnableGATrackingIDAndroid { get; set; }
		public bool EnableGATrackingIDiOS { get; set; }
		public string GATrackingIDAndroid { get; set; }
		public string GATrackingIDiOS { get; set; }
		public bool CacheEnabledAndroid { get; set; }
		public bool CacheEnablediOS { get; set; }
		public bool OpenInSafariApp { get; set; }
		public string WindowBehaviorExceptions { get; set; }

		public static AppInfo FromStream (Stream s)
		{
			return (AppInfo)_serializer.Deserialize (s);
		}

		public void WriteToStream (Stream s)
		{
			_serializer.Serialize (s, this);
		}

		/// <summary>
		/// A deep copy made by writing this document out and reading it back.
		/// </summary>
		public AppInfo StreamCopy ()
		{
			using (var ms = new MemoryStream ()) {
				WriteToStream (ms);
				ms.Position = 0;
				return FromStream (ms);
			}
		}
	}

	/// <summary>
	/// Build settings from Assets/buildinfo.xml: where the API and the web service are, and what push
	/// registration needs.
	/// </summary>
	public class BuildInfo
	{
		public string APIv2Url { get; set; }
		public string APIv2Token { get; set; }
		public string WebServiceAddress { get; set; }
		public string GcmSenderId { get; set; }
		public string HubName { get; set; }
		public string HubConnectionString { get; set; }

		public static BuildInfo FromStream (Stream s)
		{
			return (BuildInfo)new XmlSerializer (typeof (BuildInfo)).Deserialize (s);
		}
	}
}
