/*
 * Acts as the launcher entry point: shows the splash theme, then forwards its intent's extras,
 * such as crashDetected, to MainActivity and finishes.
 */
using Android.App;
using Android.Content;
using AndroidX.AppCompat.App;

namespace DORMEVEX.Droid
{
    [Activity(Theme = "@style/SplashTheme", MainLauncher = true, NoHistory = true)]
    public class SplashScreenActivity : AppCompatActivity
    {
        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Intent startMainActivityintent = new Intent(global::Android.App.Application.Context, typeof(MainActivity));
            startMainActivityintent.PutExtras(this.Intent);
            this.StartActivity(startMainActivityintent);
            this.Finish();
            // Zero animations make the switch to MainActivity happen without a visible transition;
            // NoHistory keeps this activity out of the back stack.
            this.OverridePendingTransition(0, 0);
        }
    }
}
