/*
 * Sets up push notifications through Plugin.PushNotification and keeps the device token refreshed
 * after each app version change. Initialize installs a custom handler, starts the plugin and
 * creates the default channel. EnsureTokenRefreshed compares the installed version with the one
 * stored in shared preferences and, when they differ, queues a background
 * RefreshPushNotificationToken task. RefreshTokenAsync then drops and re-requests the token
 * through the plugin's OnTokenRefresh event and records the new version when a token arrives. Both
 * paths share one preferences file holding the last refresh time, version and schedule time as
 * invariant strings.
 */
using Android.Content;
using Android.Content.PM;
using System;
using System.Threading.Tasks;
using Plugin.PushNotification;
using System.Collections.Generic;
using Android.OS;

namespace DORMEVEX.Droid
{
    public static class CYDAVIAPushNotification
    {
        /// <summary>
        /// Name of the private shared preferences file; the three keys below are stored inside it.
        /// </summary>
        private const string PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_SECTION = "____CYDAVIA_PushNotifications____";
        private const string PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_DATETIME = "____CYDAVIA_LastTokenRefreshDateTime____";
        private const string PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_VERSION = "____CYDAVIA_LastTokenRefreshVersion____";
        private const string PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_SCHEDULED = "____CYDAVIA_LastTokenRefreshScheduled____";

        #region [====== Initializing ======]
        public static void Initialize(Context context)
        {
            // ***
            // *** Set the message handler for cloud messages
            // *** NOTE: This must be called BEFORE PushNotificationManager.Initialize!
            // ***
            CrossPushNotification.Current.NotificationHandler = new CYDAVIAPushNotificationHandler();

            // ***
            // *** IMPORTANT - On Android the default is that push notifications to be showed only if activity
            // *** was in the foreground. We will allow push notifications to be showed in the system tray
            // *** even if the activity isn't in foreground.
            // ***
            // *** If this parameter is set to TRUE you get a crash, because the plugin don't find an icon to
            // *** show in the system tray.
            // ***
            PushNotificationManager.Initialize(context, CYDAVIANotificationGlobals.Categories, false, true, true);
            // The channel ID and name are set right after plugin initialization and passed on
            // unchanged, so the channel created on the next line is the same one the plugin uses
            // as its default.
            PushNotificationManager.DefaultNotificationChannelId = "DefaultChannel";
            PushNotificationManager.DefaultNotificationChannelName = "General";
            CYDAVIALocalNotification.InitializeNotificationChannel(context, PushNotificationManager.DefaultNotificationChannelId,
                PushNotificationManager.DefaultNotificationChannelName, true, true);
        }
        #endregion

        #region [====== EnsureTokenRefreshed ======]
        public static void EnsureTokenRefreshed(Context context)
        {
            // Resolver must already hold a logger registration; this call sits outside the try
            // block, so a failure here reaches the caller.
            var logger = Resolver.Resolve<IVIKILogger<CYDAVIAPushNotificationHandler>>();

            try
            {
                using (var prefs = global::Android.App.Application.Context.GetSharedPreferences(PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_SECTION, FileCreationMode.Private))
                {
                    // Missing keys come back as empty strings, which _UnpersistDateTime turns into
                    // null, and the stored version stays empty, so on a first install it differs
                    // from any non-empty version name.
                    var lastTokenRefreshDateTime = _UnpersistDateTime(prefs.GetString(PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_DATETIME, string.Empty));
                    var lastTokenRefreshVersion = prefs.GetString(PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_VERSION, string.Empty);
                    var lastTokenRefreshScheduled = _UnpersistDateTime(prefs.GetString(PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_SCHEDULED, string.Empty));

                    var actualDateTime = DateTime.Now;
                    var actualVersion = _GetApplicationVersion(context);

                    // A refresh queued within the last two minutes, as MinutesSince reports it, is
                    // treated as still pending, so the method returns without queuing a duplicate.
                    if (lastTokenRefreshScheduled != null && actualDateTime.MinutesSince(lastTokenRefreshScheduled.Value) <= 2)
                    {
                        logger.Info("Refresh push notification already scheduled.");

                        return;
                    }

                    // Example: a stored "1.4" and an installed "1.5" differ, so a refresh is
                    // queued; equal versions skip it until the next update.
                    if (!String.Equals(actualVersion, lastTokenRefreshVersion))
                    {
                        logger.Info($"Schedule the refresh of push notification token [Old {lastTokenRefreshDateTime}, {lastTokenRefreshVersion}; New {actualDateTime}, {actualVersion}].");

                        CYDAVIAGenericLongRunningTaskWorker.EnqueueWork(context, CYDAVIALongRuningTask.RefreshPushNotificationToken);

                        // Only the schedule stamp gets the current time, and the old refresh time
                        // and version are written back unchanged. The version therefore still
                        // differs until RefreshTokenAsync records the new one, and if that never
                        // happens, a call more than two minutes later queues the refresh again.
                        _UpdateLastTokenRefreshSettings(prefs, lastTokenRefreshDateTime, lastTokenRefreshVersion, actualDateTime);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the caller never sees an exception from
                // inside the block.
                logger.Error("EnsureTokenRefreshed failed!", ex);
            }
        }
        #endregion
        #region [====== RefreshTokenAsync ======]
        public static Task RefreshTokenAsync(Context context)
        {
            // The returned task completes only from the event handlers or the catch blocks below,
            // so it stays pending until the plugin raises OnTokenRefresh.
            var taskCompletionSource = new TaskCompletionSource<bool>();
            var logger = Resolver.Resolve<IVIKILogger<CYDAVIAPushNotificationHandler>>();

            // Subscribed before unregistering, so it runs on the next OnTokenRefresh and starts a
            // fresh registration.
            void OnUnregistered(object source, PushNotificationTokenEventArgs e)
            {
                try
                {
                    logger.Info($"Unregistered for push notification [Token is: {e.Token}]. Will start the registration for push notifications.");

                    // It swaps itself for OnRegistered before registering, because registration
                    // raises the same event, which would otherwise call this handler again and
                    // start another registration each time.
                    CrossPushNotification.Current.OnTokenRefresh -= OnUnregistered;
                    CrossPushNotification.Current.OnTokenRefresh += OnRegistered;

                    // ***
                    // *** Get the new token
                    // ***
                    CrossPushNotification.Current.RegisterForPushNotifications();
                }
                catch (Exception ex)
                {
                    logger.Error("Refresh push notification failed.", ex);

                    taskCompletionSource.SetException(ex);
                }
            }

            // Final step of both paths: it unsubscribes first so later token events leave this
            // finished task alone, then records the refresh and completes the task with true.
            void OnRegistered(object source, PushNotificationTokenEventArgs e)
            {
                try
                {
                    logger.Info($"Registered for push notification completed [Token is: {e.Token}].");

                    CrossPushNotification.Current.OnTokenRefresh -= OnRegistered;

                    UpdateLastTokenRefreshSettings();

                    taskCompletionSource.SetResult(true);
                }
                catch (Exception ex)
                {
                    logger.Error("Refresh push notification failed.", ex);

                    taskCompletionSource.SetException(ex);
                }
            }

            // Writes the current time as both the last refresh time and the schedule stamp, along
            // with the current version, so EnsureTokenRefreshed sees equal versions and stops
            // queuing refreshes until the app version changes.
            void UpdateLastTokenRefreshSettings()
            {
                using (var prefs = global::Android.App.Application.Context.GetSharedPreferences(PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_SECTION, FileCreationMode.Private))
                {
                    var actualDateTime = DateTime.Now;
                    var actualVersion = _GetApplicationVersion(context);

                    _UpdateLastTokenRefreshSettings(prefs, actualDateTime, actualVersion, actualDateTime);

                    logger.Info($"Last refresh token completed {actualDateTime}, {actualVersion}.");
                }
            }

            // In each branch the handler is subscribed before the plugin call starts. With an
            // empty token only registration runs; otherwise unregistering comes first so that a
            // new token is issued.
            try
            {
                logger.Info("Refresh push notification started.");

                // ***
                // *** Plugin.PushNotification needs Token, but Token is generated by Google on webservice OnNewToken
                // *** This means only if we have token, and at last after initialize (CYDAVIAPushNotification.Initialize) 
                // ***
                if (String.IsNullOrEmpty(CrossPushNotification.Current.Token))
                {
                    // ***
                    // *** Get the new token
                    // ***
                    CrossPushNotification.Current.OnTokenRefresh += OnRegistered;

                    // ***
                    // *** Start the registration for push notification
                    // ***
                    CrossPushNotification.Current.RegisterForPushNotifications();
                }
                else
                {
                    // ***
                    // *** Get the new token and refresh it first
                    // ***
                    CrossPushNotification.Current.OnTokenRefresh += OnUnregistered;

                    // ***
                    // *** Start the refresh of the current token
                    // ***
                    CrossPushNotification.Current.UnregisterForPushNotifications();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Refresh push notification failed.", ex);

                // A synchronous failure is reported through the returned task rather than thrown,
                // so callers see it when they await.
                taskCompletionSource.SetException(ex);
            }

            return taskCompletionSource.Task;
        }
        #endregion
        #region [====== Private ======]
        #region [====== _UnpersistDateTime ======]
        static DateTime? _UnpersistDateTime(string value)
        {
            // An empty value means the key was never written.
            if (String.IsNullOrEmpty(value))
                return null;

            try
            {
                return value.ToDateTimeFromInvariant(NSConvertOptionsDateTime.DateTime | NSConvertOptionsDateTime.Date | NSConvertOptionsDateTime.Time);
            }
            catch
            {
                // An unparsable stored value is treated like a missing one, so a corrupt schedule
                // stamp just disables the two-minute guard.
                return null;
            }
        }
        #endregion
        #region [====== _PersistDateTime ======]
        static string _PersistDateTime(DateTime? value)
        {
            // Uses the same option flags as _UnpersistDateTime so the stored strings read back in
            // the same format.
            return value.ObjectToString(NSConvertOptionsDateTime.DateTime | NSConvertOptionsDateTime.Date | NSConvertOptionsDateTime.Time);
        }
        #endregion
        #region [====== _GetApplicationVersion ======]
        static string _GetApplicationVersion(Context context)
        {
            // ***
            // *** Since Android 13 - API33 / TIRAMISU the flags are mandatory
            // ***
            PackageInfo packageInfo;
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, PackageManager.PackageInfoFlags.Of(0));
            else
                packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);

            // Only the version name is returned, so a build that changes the version code but
            // keeps the name does not trigger a token refresh.
            return packageInfo.VersionName;
        }
        #endregion
        #region [====== _UpdateLastTokenRefreshSettings ======]
        static void _UpdateLastTokenRefreshSettings(ISharedPreferences prefs, DateTime? lastTokenRefreshDateTime, string lastTokenRefreshVersion, DateTime lastTokenRefreshScheduled)
        {
            using (var preferenceEdit = prefs.Edit())
            {
                preferenceEdit.PutString(PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_DATETIME, _PersistDateTime(lastTokenRefreshDateTime));
                preferenceEdit.PutString(PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_VERSION, lastTokenRefreshVersion);
                preferenceEdit.PutString(PUSH_NOTIFICATION_LAST_TOKEN_REFRESH_SCHEDULED, _PersistDateTime(lastTokenRefreshScheduled));
                // Commit writes synchronously, so the values are stored before the preferences
                // object is disposed.
                preferenceEdit.Commit();
            }
        }
        #endregion
        #endregion

        #region [====== CYDAVIAPushNotificationHandler ======]
        /// <summary>
        /// The code below is necessary for local push notification when application is in foreground.
        /// This is necessary since Android 8+
        /// </summary>
        private class CYDAVIAPushNotificationHandler : IPushNotificationHandler
        {
            /// <summary>
            /// Resolved in the constructor, which Initialize runs, so IVIKIApp must be registered
            /// with Resolver before Initialize is called.
            /// </summary>
            private readonly IVIKIApp _app;
            /// <summary>
            /// Every callback is passed on to this plugin default, with only OnReceived filtered.
            /// </summary>
            private readonly DefaultPushNotificationHandler _defaultHandler;

            #region [====== ctor ======]
            public CYDAVIAPushNotificationHandler()
            {
                _app = Resolver.Resolve<IVIKIApp>();
                _defaultHandler = new DefaultPushNotificationHandler();
            }
            #endregion

            #region [====== OnAction ======]
            public void OnAction(NotificationResponse response)
            {
                _defaultHandler.OnAction(response);
            }
            #endregion
            #region [====== OnError ======]
            public void OnError(string error)
            {
                _defaultHandler.OnError(error);
            }
            #endregion
            #region [====== OnOpened ======]
            public void OnOpened(NotificationResponse response)
            {
                _defaultHandler.OnOpened(response);
            }
            #endregion
            #region [====== OnReceived ======]
            public void OnReceived(IDictionary<string, object> parameters)
            {
                // Messages that arrive while the app is in the foreground never reach the default
                // handler, so this handler shows nothing for them; in the background the default
                // handler processes them as usual.
                if (!_app.IsInForeground)
                    _defaultHandler.OnReceived(parameters);
            }
            #endregion
        }
        #endregion
    }
}
