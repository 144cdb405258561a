/*
 * Implements the platform services the shared code asks of Android: a debug notification gated by
 * configuration, handing long-running work to a background worker, reading the Wi-Fi SSID, playing
 * the default notification sound and setting screen brightness. The sound, SSID and brightness
 * calls catch their exceptions and log them as warnings, so none of them throw to the caller.
 */
using System;
using Android.App;
using Android.Content;
using Android.Media;
using Android.Provider;
using Android.Views;

namespace DORMEVEX.Droid
{
	public class CYDAVIAPlatformSpecific : IVIKIPlatformSpecific
	{
		private readonly IVIKIAppConfiguration _appConfiguration;

		private IVIKILogger<CYDAVIAPlatformSpecific> _logger;
		private readonly Context _context;

		public CYDAVIAPlatformSpecific(IVIKIAppConfiguration appConfiguration,
			IVIKILogger<CYDAVIAPlatformSpecific> logger,
			Context context)
        {
			_appConfiguration = appConfiguration;
			_logger = logger;
			_context = context;
		}

        public void ShowDebugNotification(string notificationText)
        {
			// Debug notifications are shown only when a configuration exists and enables them;
			// otherwise the call does nothing.
			if (_appConfiguration == null || !_appConfiguration.DiagnosticsShowDebugNotifications)
				return;

			// The same fixed notification ID is passed on every call, so repeated calls all target
			// that one notification ID rather than new ones.
			CYDAVIALocalNotification.UpdateNotification(_context, 
				CYDAVIAAndroidGlobals.Notification_DebugChannleId, 
				CYDAVIAAndroidGlobals.DebugNotificationId, notificationText);
		}

		public void ExecuteLongRunningTask(CYDAVIALongRuningTask longRunningTask)
        {
			CYDAVIAGenericLongRunningTaskWorker.EnqueueWork(_context, longRunningTask);
		}

		public string GetWiFiSSID()
		{
			try
            {
				return CYDAVIANetwork.GetWiFiSSID(_context);
			}
			catch (Exception ex)
            {
				_logger.Warn(ex, "GetWiFiSSID");

				// Null here means the SSID could not be read, and callers must handle it.
				return null;
            }
		}
		public void PlayNotificationSound()
		{
			try
			{
				var notification = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
				var ringtone = RingtoneManager.GetRingtone(_context, notification);
				// If GetRingtone returns null, Play throws NullReferenceException, which the catch
				// below logs.
				ringtone.Play();
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "PlayNotificationSound");
			}
		}
		public void SetBrightness(float brightness)
		{
			// Window attributes may only be changed on the UI thread, so the change is posted
			// there rather than run on the caller's thread. Its errors are thrown there too, so
			// they are caught inside the posted block.
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			{
				try
				{
					var window = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Window;

					// Copying the current attributes into a new object keeps every other window
					// setting, so only brightness changes; the change takes effect when the object
					// is assigned back to window.Attributes.
					var windowAttributes = new WindowManagerLayoutParams();
					windowAttributes.CopyFrom(window.Attributes);
					windowAttributes.ScreenBrightness = brightness;
					window.Attributes = windowAttributes;
				}
				catch (Exception ex)
				{
					_logger.Warn(ex, "SetBrightness");
				}
			});
		}
	}
}
