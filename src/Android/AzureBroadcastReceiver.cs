/*
 * Registers a broadcast receiver, guarded by the GCM intents permission, that hands boot-completed
 * intents and GCM message, registration-callback and retry intents to GcmService through the
 * Gcm.Client base class.
 */
using Android.App;
using Android.Content;
using Gcm.Client;

namespace GaldaLin.TouchApp.Viewer.Android
{
   [BroadcastReceiver(Permission = Constants.PERMISSION_GCM_INTENTS)]
   [IntentFilter(new[] { Intent.ActionBootCompleted })]
   [IntentFilter(new[] { Constants.INTENT_FROM_GCM_MESSAGE }, Categories = new[] { "@PACKAGE_NAME@" })]
   [IntentFilter(new[] { Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK }, Categories = new[] { "@PACKAGE_NAME@" })]
   [IntentFilter(new[] { Constants.INTENT_FROM_GCM_LIBRARY_RETRY }, Categories = new[] { "@PACKAGE_NAME@" })]
   public class AzureBroadcastReceiver : GcmBroadcastReceiverBase<GcmService> { }
}
