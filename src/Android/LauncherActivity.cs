using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Launcher activity is a splash screen activity which loads while in the NO HISTORY MODE
	/// </summary>
	[Activity(MainLauncher = true, Icon = "@drawable/icon", Theme = "@style/SplashTheme", NoHistory = true)]
	public class LauncherActivity : AppCompatActivity
	{
		private const string TAG = "LauncherActivity";


		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		/// <summary>
		/// Runs on every resume, but NoHistory plus Finish keeps the splash from being resumed more
		/// than once in normal use.
		/// </summary>
		protected override async void OnResume()
		{
			base.OnResume();

			Task regTask, analyticsCfg, countTask;

			regTask = GcmService.RegisterGCMAsync(this);

			//analytics is already setup.  But we need to wait for the config file to apply the Tracker code
			analyticsCfg = Task.Run(() =>
			{
				if (string.IsNullOrWhiteSpace(AppCore.Analytics.TrackerId))
				{
					TraceLog.Info(TAG, "No TrackerId Set for Analytics");
				}
				else
				{
					TraceLog.Info(TAG, "TrackerId Set for Analytics");
				}
			});

			//seemingly initialize our database ( sqlite allows multiple dbs so run on separate thread );
			countTask = Task.Run(() => TraceLog.Info(TAG, "{0} Unread push messages", AppCore.PushLogDB.GetNewLogCount()));

			// The next screen opens only after registration, the analytics check and the push
			// count have all completed; a fault in any of them ends this method before navigation.
			await Task.WhenAll(regTask, analyticsCfg, countTask);

			Intent i;

			if (AppCore.IsPreviewApp)
			{
				i = new Intent(this, typeof (ChoosePreviewActivity));
			}
			else
			{
				i = new Intent(this, typeof (MainActivity));
			}

			// NoUserAction keeps this automatic hand-off from counting as a user-initiated leave
			// for the splash screen.
			i.AddFlags(ActivityFlags.NoUserAction);
			StartActivity(i);
			// Finish after StartActivity so the splash is not left on the back stack.
			Finish();
		}
	}
}
