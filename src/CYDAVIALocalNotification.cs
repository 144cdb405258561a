/*
 * Wraps the Android notification manager. One call sets up a channel, and the other posts text
 * with the app's package name as its title. On Android O and later, the channel must be set up
 * first, because a notification posted to a channel id that does not exist is not shown.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;

namespace DORMEVEX.Droid
{
    public static class CYDAVIALocalNotification
    {
        /// <summary>
        /// Channels exist from Android O; creating an existing one again only updates it.
        /// </summary>
        public static void InitializeNotificationChannel(Context context, string channelId, string channelName, bool enableVibration, bool showBadge)
        {
            // On older versions the method does nothing, and NotificationCompat ignores the
            // channel id given to the builder.
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
                return;

            // The vibration flag also sets importance: true gives High and false gives Low, so a
            // silent channel is also a lower-priority one.
            var channel = new NotificationChannel(channelId, channelName, enableVibration ? NotificationImportance.High : NotificationImportance.Low);
            channel.EnableVibration(enableVibration);
            channel.SetShowBadge(showBadge);
            _GetNotificationManager(context).CreateNotificationChannel(channel);
        }

        /// <summary>
        /// Posts the notification, or replaces the one already shown with the same id.
        /// </summary>
        public static void UpdateNotification(Context context, string channelId, int notificationId, string notificationText)
        {
            var notification = new NotificationCompat.Builder(context, channelId)
                .SetContentTitle(context.PackageName)
                .SetContentText(notificationText)
                .Build();
            _GetNotificationManager(context).Notify(notificationId, notification);
        }

        private static NotificationManager _GetNotificationManager(Context context)
        {
            return (NotificationManager)context.GetSystemService(Context.NotificationService);
        }
    }
}
