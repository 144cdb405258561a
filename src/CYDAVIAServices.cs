/*
 * Extension methods that build an Intent for a given service type, optionally with an action and
 * extras, and start or stop that service with it.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace DORMEVEX.Droid
{
	public static class CYDAVIAServices
	{
		#region [====== Services ======]
		public static void StartService<T>(this Context context, bool foregroundService, string action = null, Bundle args = null) where T : Service
		{
			var serviceIntent = new Intent(context, typeof(T));
			if (action != null)
				serviceIntent.SetAction(action);
			if (args != null)
				serviceIntent.PutExtras(args);

			// StartForegroundService exists only from Android 8 (API 26), so older versions get a
			// plain start even when a foreground service is requested.
			if (foregroundService && Build.VERSION.SdkInt >= BuildVersionCodes.O)
				context.StartForegroundService(serviceIntent);
			else
				context.StartService(serviceIntent);
		}
		public static void StopService<T>(this Context context, string action = null, Bundle args = null) where T : Service
		{
			var serviceIntent = new Intent(context, typeof(T));
			if (action != null)
				serviceIntent.SetAction(action);
			if (args != null)
				serviceIntent.PutExtras(args);

			context.StopService(serviceIntent);
		}
		#endregion
	}
}
