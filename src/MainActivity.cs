/*
 * Hosts the Xamarin.Forms app in a single-top activity. On every creation it loads the IVIKIApp
 * from the container, re-arms the watchdog job and makes sure the push token is refreshed. New
 * intents go to the NFC handler, and activity results are re-raised as an event for whoever
 * listens.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Xamarin.Forms.Platform.Android;

namespace DORMEVEX.Droid
{
    /// <summary>
    /// With SingleTop, an intent aimed at the instance already on top goes to OnNewIntent rather
    /// than creating a new activity, which is how NFC intents reach the handler.
    /// </summary>
    [Activity(Theme = "@style/MainTheme", LaunchMode = LaunchMode.SingleTop)]
    public class MainActivity : FormsAppCompatActivity
    {
        private const string _TAG = nameof(MainActivity);

        /// <summary>
        /// Raised for every activity result; CYDAVIAActivityResultListner waits on it.
        /// </summary>
        public event Action<int, Result, Intent> ActivityResult;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The container must be built before this point, and the registered IVIKIApp must
            // derive from Xamarin.Forms.Application, or the cast throws.
            LoadApplication((Xamarin.Forms.Application)Resolver.Resolve<IVIKIApp>());
            // Runs on every creation, including recreation after a configuration change.
            CYDAVIAScheduledServicesWatchdogService.ScheduleJob(this);
            CYDAVIAPushNotification.EnsureTokenRefreshed(this);

            // SplashScreenActivity forwards crashDetected after a restart from the crash handler.
            if (Intent.GetBooleanExtra("crashDetected", false))
                Log.Warn(_TAG, "Application restarted after a crash (crashDetected).");
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // SetIntent is not called, so the Intent property still holds the intent that launched
            // the activity.
            CYDAVIANfcHandler.ProcessIntent(this, intent);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Raised after the base call for every request code, so each subscriber must check for
            // its own code.
            ActivityResult?.Invoke(requestCode, resultCode, data);
        }
    }
}
