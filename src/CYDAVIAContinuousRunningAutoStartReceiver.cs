/*
 * On device boot, starts the app through its splash screen when the stored "ContinuousRunning"
 * preference is true, and otherwise only logs.
 */
using Android.App;
using Android.Content;
using Android.Util;
using Xamarin.Essentials;

namespace DORMEVEX.Droid
{
    [BroadcastReceiver(Exported = true)]
    [IntentFilter(new[] { Intent.ActionBootCompleted })]
    public class CYDAVIAContinuousRunningAutoStartReceiver : BroadcastReceiver
    {
        const string Tag = nameof(CYDAVIAContinuousRunningAutoStartReceiver);

        public override void OnReceive(Context context, Intent intent)
        {
            // Only the boot action is handled; any other action delivered to this exported
            // receiver is ignored.
            if (intent.Action.Equals(Intent.ActionBootCompleted))
            {
                try
                {
                    Log.Info(Tag, "********** Device started. **********");
                    // The preference defaults to false, so a device where it was never saved does
                    // not launch the app.
                    bool ContinuousRunning = Preferences.Get("ContinuousRunning", false);
                    if (ContinuousRunning)
                    {
                        Log.Info(Tag, "********** ContinuousRunning is set. Application will start. **********");
                        var startupIntent = new Intent(context, typeof(SplashScreenActivity));
                        // A receiver context has no task of its own, so the activity needs NewTask.
                        startupIntent.AddFlags(ActivityFlags.NewTask);
                        context.StartActivity(startupIntent);
                    }
                    else
                    {
                        Log.Info(Tag, "********** ContinuousRunning is not set. **********");
                    }

                }
                catch (System.Exception ex)
                {
                    // Failures are logged and swallowed so the receiver returns normally.
                    Log.Error(Tag, ex.ToString());
                }
            }
        }
    }
}
