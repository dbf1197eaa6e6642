/*
 * Describes the JSON replies for a tenant page, the app info and a push message; ToLogs copies a
 * push into a Logs record and keeps its extra Data as text.
 */
using System;
using System.Collections.Generic;
using GaldaLin.TouchApp.PushLog;
using GaldaLin.TouchApp.Viewer;
using GaldaLin.TouchApp.Viewer.API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GaldaLin.TouchApp.Network
{
	public class TenantPageAPIResponse
	{
		public IEnumerable<TenantAPIResponse> Tenant { get; set; }
		public int PageNum { get; set; }
		public int TenantCount { get; set; }
		public int NonHiddenCount { get; set; }
	}

	public class AppInfoAPIPageResponse
	{
		public ApplicatInfo AppInfo { get; set; }
	}

	public class PushAPIResponse
	{
		public int Id { get; set; }
		public string Title { get; set; }
		public string Message { get; set; }
		public DateTime DateSent { get; set; }
		public string Url { get; set; }
		public JToken Data { get; set; }

		/// <summary>
		/// The extra data stays as its JSON text; a log without any gets an empty object.
		/// </summary>
		public Logs ToLogs ()
		{
			// Formatting.None writes the token on one line without indentation, so an object whose
			// field a is 1 is stored as {"a":1}.
			return new Logs {
				Id = Id,
				Title = Title,
				Message = Message,
				DateSent = DateSent,
				Url = Url,
				Data = Data == null || Data.Type == JTokenType.Null ? "{}" : Data.ToString (Formatting.None),
			};
		}
	}
}
