/*
 * Stands in for the GD integration with members that do nothing: IsAuthorized always returns true,
 * HandleLink returns false and AppPolicy returns one shared default policy. Methods marked
 * Conditional on GOOD_DYNAM are only called where that symbol is defined at the call site.
 * Elsewhere those calls are dropped entirely, so their warnings are logged only when a GOOD_DYNAM
 * caller reaches this version.
 */
using System;
using Android.App;
using Android.Content;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// No-Op portion of the GD helper.
	/// </summary>
	internal static class GDHelper
	{

		private const string TAG = "GDHelper";

		/// <summary>
		/// Created once when the type initializes and returned by AppPolicy on every access, so all
		/// callers share the same instance.
		/// </summary>
		private static readonly ANGDAppPolicy _defPolicy = new ANGDAppPolicy();

		[System.Diagnostics.Conditional("GOOD_DYNAM")]
		public static void ActivityInit(Activity activity)
		{
			TraceLog.Warn(TAG, "Ignoring ActivityInit call, not compiled with GOOD_DYNAM. This shouldn't happen");
		}

		[System.Diagnostics.Conditional("GOOD_DYNAM")]
		public static void AppSetupGD() 
		{
			TraceLog.Warn(TAG, "Ignoring AppSetupGD call, not compiled with GOOD_DYNAM. This shouldn't happen");
		}


		public static bool IsAuthorized
		{
			get { return true; }
		}

		[System.Diagnostics.Conditional("GOOD_DYNAM")]
		public static void AddGDAuthListener(IGDAuthListener listener)
		{
			TraceLog.Warn(TAG, "Ignoring AddGDAuthListener call, not compiled with GOOD_DYNAM. This shouldn't happen");
		}

		[System.Diagnostics.Conditional("GOOD_DYNAM")]
		public static void RemoveGDAuthListener(IGDAuthListener listener)
		{
			TraceLog.Warn(TAG, "Ignoring RemoveGDAuthListener call, not compiled with GOOD_DYNAM. This shouldn't happen");
		}

		/// <summary>
		/// Throws ArgumentNullException for a null ctx; otherwise returns false for any urlLink,
		/// including null, so the link is reported as not handled.
		/// </summary>
		public static bool HandleLink(Context ctx, string urlLink)
		{
			if (ctx == null)
			{
				throw new ArgumentNullException("ctx");
			}

		    return false;
		}



		[System.Diagnostics.Conditional("GOOD_DYNAM")]
		public static void DoTest()
		{

		}

		public static ANGDAppPolicy AppPolicy
		{
			get
			{
				return _defPolicy;
			}
			
		}

		[System.Diagnostics.Conditional("GOOD_DYNAM")]
		public static void AddGDAppPolicyListener(IGDAppPolicyListener listener)
		{
			TraceLog.Warn(TAG, "Ignoring AddGDAppPolicyListener call, not compiled with GOOD_DYNAM. This shouldn't happen");
		}
		
		[System.Diagnostics.Conditional("GOOD_DYNAM")]
		public static void RemoveGDAppPolicyListener(IGDAppPolicyListener listener)
		{
			TraceLog.Warn(TAG, "Ignoring RemoveGDAppPolicyListener call, not compiled with GOOD_DYNAM. This shouldn't happen");
		}
	}
}
