using Plugin.PushNotification;

namespace DORMEVEX.Droid
{
    public static class CYDAVIANotificationGlobals
    {
        /// <summary>
        /// The app's messages carry no actions, so no category is given to the plugin.
        /// </summary>
        public static NotificationUserCategory[] Categories { get; } = new NotificationUserCategory[0];
    }
}
