using System;
using SQLite;

namespace GaldaLin.TouchApp.PushLog
{
	/// <summary>
	/// A push message, keyed by the server's log id. IsRead and Deleted are kept on the device only.
	/// Data is the message's extra JSON, never null.
	/// </summary>
	public class Logs
	{
		[PrimaryKey]
		public int Id { get; set; }
		public string Title { get; set; }
		public string Message { get; set; }
		public DateTime DateSent { get; set; }
		public bool IsRead { get; set; }
		public bool Deleted { get; set; }
		public string Url { get; set; }
		public string Data { get; set; } = "{}";
	}

	public class LogExtraProperties
	{
		public bool? IsExternal { get; set; }
	}
}
