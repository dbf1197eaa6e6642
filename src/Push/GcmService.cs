/*
 * Handles GCM push. RegisterGCMAsync starts registration and hands every caller one shared task,
 * which OnRegistered completes and OnError faults. OnRegistered also registers the device with the
 * notification hub under the tags from TenantDB.NotifyList, replacing any earlier hub
 * registrations for that id. OnMessage posts a notification that opens MainActivity with the
 * message's link, refreshes the push log synchronously and sets the launcher badge to the unread
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Gcm.Client;
using ME.Leolin.Shortcutbadger;
using Microsoft.Azure.NotificationHubs.Android;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Push through GCM: registration, the hub registration under the app's and tenants' tags, and
	/// a notification for each message that opens its link in MainActivity.
	/// </summary>
	[Service]
	public class GcmService : GcmServiceBase
	{
		const string TAG = "GcmService";
		/// <summary>
		/// Statics are shared by every service instance and by the static helpers, because GCM
		/// creates service instances itself.
		/// </summary>
		static readonly object _lock = new object ();
		static TaskCompletionSource<string> _registration;
		static string _registrationId;

		/// <summary>
		/// The sender id is read from build info each time an instance is constructed.
		/// </summary>
		public GcmService () : base (AppCore.BuildInfoData.GcmSenderId)
		{
		}

		/// <summary>
		/// Completes once GCM has delivered the registration id; a failed attempt is tried again by
		/// the next call.
		/// </summary>
		public static Task RegisterGCMAsync (Context context)
		{
			lock (_lock) {
				// A new attempt starts only when there is none yet or the last one faulted. A
				// pending or completed task is reused, so concurrent callers share one
				// registration.
				if (_registration == null || _registration.Task.IsFaulted) {
					_registration = new TaskCompletionSource<string> ();
					try {
						GcmClient.CheckDevice (context);
						GcmClient.CheckManifest (context);
						GcmClient.Register (context, AppCore.BuildInfoData.GcmSenderId);
					} catch (Exception e) {
						// A device or manifest check failure faults the task at once, and the next
						// call starts a new attempt.
						_registration.SetException (e);
					}
				}
				return _registration.Task;
			}
		}

		public static void RegisterAzure (Context context, IEnumerable<string> tags)
		{
			// When this process has not seen OnRegistered, this falls back to the id the GCM
			// client stored.
			var id = _registrationId ?? GcmClient.GetRegistrationId (context);
			if (string.IsNullOrEmpty (id)) {
				TraceLog.Warn (TAG, "Not registered with GCM, skipping notification hub registration");
				return;
			}
			var hub = new NotificationHub (AppCore.BuildInfoData.HubName, AppCore.BuildInfoData.HubConnectionString, context);
			// All registrations for the id are removed first, so the new tag set replaces the old
			// one instead of adding to it.
			hub.UnregisterAll (id);
			hub.Register (id, tags.ToArray ());
		}

		protected override void OnRegistered (Context context, string registrationId)
		{
			TraceLog.Info (TAG, "GCM registered: {0}", registrationId);
			// Stored before the hub call so that RegisterAzure uses this id.
			_registrationId = registrationId;
			// A hub failure is only logged, and the GCM task below still completes.
			try {
				RegisterAzure (context, AppCore.TenantDB.NotifyList ());
			} catch (Exception e) {
				TraceLog.Unexpected (TAG, e, "OnRegistered");
			}
			lock (_lock) {
				// TrySetResult is used because the task may already be finished, or may be null
				// when registration was not started through RegisterGCMAsync.
				_registration?.TrySetResult (registrationId);
			}
		}

		protected override void OnUnRegistered (Context context, string registrationId)
		{
			TraceLog.Info (TAG, "GCM unregistered: {0}", registrationId);
			// Cleared so that a later RegisterAzure reads the id from GcmClient again.
			_registrationId = null;
		}

		protected override void OnError (Context context, string errorId)
		{
			TraceLog.Error (TAG, "GCM error: {0}", errorId);
			lock (_lock) {
				// Faulting the pending task lets the next RegisterGCMAsync call start a fresh
				// attempt.
				_registration?.TrySetException (new InvalidOperationException (errorId));
			}
		}

		protected override void OnMessage (Context context, Intent intent)
		{
			var extras = intent.Extras;
			// The text comes from "message", then "msg", and is empty when neither extra exists.
			var message = extras?.GetString ("message") ?? extras?.GetString ("msg") ?? "";
			// Without a title extra, the app's label is used.
			var title = extras?.GetString ("title") ?? context.PackageManager.GetApplicationLabel (context.PackageManager.GetApplicationInfo (context.PackageName, 0));
			TraceLog.Info (TAG, "Push message: {0}", message);

			var open = new Intent (context, typeof (MainActivity));
			var url = extras?.GetString ("url");
			if (!string.IsNullOrWhiteSpace (url)) {
				bool external;
				open.PutExtra ("url", url);
				// exturl is true only when the extra parses as a boolean true, such as "true" or
				// "True". A missing value or "1" gives false.
				open.PutExtra ("exturl", bool.TryParse (extras.GetString ("exturl"), out external) && external);
			}
			open.AddFlags (ActivityFlags.ClearTop);
			// Every notification uses request code 0 with UpdateCurrent, so a pending intent is
			// shared and its extras are replaced by the latest message. The notification id is the
			// hash of the message text, so a repeated text replaces the earlier notification.
			var notification = new Notification.Builder (context)
				.SetContentTitle (title)
				.SetContentText (message)
				.SetSmallIcon (Resource.Drawable.bnet_icon_launcher)
				.SetContentIntent (PendingIntent.GetActivity (context, 0, open, PendingIntentFlags.UpdateCurrent))
				.SetAutoCancel (true)
				.Build ();
			((NotificationManager)context.GetSystemService (Context.NotificationService)).Notify (message.GetHashCode (), notification);

			// The message is new on the server, so the log is refreshed before the badge is counted.
			AppCore.PushLogDB.ResetRefreshTimeout ();
			try {
				// Blocks the service thread until the refresh ends, keeping the last 30 days of
				// messages. A failure is logged and the badge is still set from the local rows.
				AppCore.PushLogDB.RefreshDataAsync (30).Wait ();
			} catch (Exception e) {
				TraceLog.Warn (TAG, "Push log refresh failed: {0}", e.GetBaseException ().Message);
			}
			// The count covers messages that are neither read nor deleted.
			ShortcutBadger.ApplyCount (context, AppCore.PushLogDB.GetNewLogCount ());
		}
	}
}
