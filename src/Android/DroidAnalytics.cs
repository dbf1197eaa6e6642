using Android.App;
using Android.Gms.Analytics;
using GaldaLin.TouchApp.Viewer.Utils;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Sends hits to the Google Analytics tracker of the app's Android tracking id. Without an
	/// enabled id nothing is sent. The settings are read on each call, since they may change.
	/// </summary>
	class DroidAnalytics : IAnalytics
	{
		readonly object _lock = new object ();
		Tracker _tracker;
		string _trackerFor;

		public string TrackerId {
			get {
				var info = AppCore.CurrentAppInfo;
				if (info == null || !info.EnableGATrackingIDAndroid || string.IsNullOrWhiteSpace (info.GATrackingIDAndroid)) {
					return null;
				}
				return info.GATrackingIDAndroid;
			}
		}

		Tracker Tracker {
			get {
				var id = TrackerId;
				if (id == null) {
					return null;
				}
				lock (_lock) {
					if (_trackerFor != id) {
						_tracker = GoogleAnalytics.GetInstance (Application.Context).NewTracker (id);
						_trackerFor = id;
					}
					return _tracker;
				}
			}
		}

		public void SendScreenView (string screenName)
		{
			var tracker = Tracker;
			if (tracker == null) {
				return;
			}
			tracker.SetScreenName (screenName);
			tracker.Send (new HitBuilders.ScreenViewBuilder ().Build ());
		}

		public void SendEvent (string category, string action, string label)
		{
			Tracker?.Send (new HitBuilders.EventBuilder ().SetCategory (category).SetAction (action).SetLabel (label).Build ());
		}

		public void SendError (string description, bool fatal = false)
		{
			Tracker?.Send (new HitBuilders.ExceptionBuilder ().SetDescription (description).SetFatal (fatal).Build ());
		}

		/// <summary>
		/// The tenant goes with every later hit as custom dimension 1.
		/// </summary>
		public void SetTenant (int tenantId)
		{
			Tracker?.Set ("&cd1", tenantId.ToString ());
		}
	}
}
