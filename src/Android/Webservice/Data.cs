using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace GaldaLin.TouchApp.Viewer.Android.Webservice
{
	/// <summary>
	/// SOAP client of the app info web service.
	/// </summary>
	[WebServiceBinding (Name = "DataSoap", Namespace = Data.NS)]
	public class Data : SoapHttpClientProtocol
	{
		public const string NS = "http://tempuri.org/";

		[SoapDocumentMethod (NS + "GetAppInfo", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public AppInfoRoot GetAppInfo (string email, string appId)
		{
			return (AppInfoRoot)Invoke ("GetAppInfo", new object[] { email, appId }) [0];
		}

		[SoapDocumentMethod (NS + "GetAppInfo2", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public AppInfoRoot GetAppInfo2 (int memberId, int appId)
		{
			return (AppInfoRoot)Invoke ("GetAppInfo2", new object[] { memberId, appId }) [0];
		}

		[SoapDocumentMethod (NS + "InfoObj", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public ApplicationView InfoObj (string email, string appId)
		{
			return (ApplicationView)Invoke ("InfoObj", new object[] { email, appId }) [0];
		}
	}

	/// <summary>
	/// The service's answer: the app's settings, or none for an app it does not know.
	/// </summary>
	public class AppInfoRoot
	{
		public AppInfo App { get; set; }

		public AppInfo ToPortable ()
		{
			return App;
		}
	}

	/// <summary>
	/// The service's short description of an app.
	/// </summary>
	public class ApplicationView
	{
		public int AppId { get; set; }
		public string Name { get; set; }
		public string WebUrl { get; set; }
		public bool IsActive { get; set; }
	}
}
