using System;
using Android.Util;

namespace GaldaLin.TouchApp
{
	/// <summary>
	/// Logging front for the shared code; writes through the platform log. A message with no
	/// arguments is written as it is, so braces in it need no escaping.
	/// </summary>
	public static class TraceLog
	{
		public static void Unexpected (string tag, Exception e, string context)
		{
			Log.Error (tag, string.Format ("Unexpected {0} in {1}: {2}", e?.GetType ().Name, context, e));
		}

		public static void Error (string tag, string format, params object[] args)
		{
			Log.Error (tag, Format (format, args));
		}

		public static void Warn (string tag, string format, params object[] args)
		{
			Log.Warn (tag, Format (format, args));
		}

		public static void Info (string tag, string format, params object[] args)
		{
			Log.Info (tag, Format (format, args));
		}

		public static void Debug (string tag, string format, params object[] args)
		{
			Log.Debug (tag, Format (format, args));
		}

		public static void Verbose (string tag, string format, params object[] args)
		{
			Log.Verbose (tag, Format (format, args));
		}

		static string Format (string format, object[] args)
		{
			return args == null || args.Length == 0 ? format : string.Format (format, args);
		}
	}
}
