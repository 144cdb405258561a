/*
 * Holds shared constants: distinct integer IDs 1000 to 1004 for background jobs, the ID of the
 * debug notification, and the channel ID that notification is posted on.
 */
namespace DORMEVEX.Droid
{
    public static class CYDAVIAAndroidGlobals
    {
        public const int AutomaticLocationLoginWiFiJobId = 1000;
        public const int CheckActiveLocationJobId = 1001;
        public const int CheckApplicationIsRunningJobId = 1002;
        public const int ScheduledServicesWatchdogJobId = 1003;
        public const int RefreshPushNotificationTokenJobId = 1004;

        public const int DebugNotificationId = 9000;
        public const string Notification_DebugChannleId = "CYDAVIA_Notification_Debug_Channel";
    }
}
