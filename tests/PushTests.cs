/*
 * Checks push behaviour: messages are posted on the default channel only when the app is in the
 * background, and the token refresh is queued on first start or after a version change. The
 * refresh date is stored in preferences and read back with the same date and time conversion
 * options.
 */
using System;
using Android;
using Xunit;

namespace DORMEVEX.Tests
{
    public class PushTests : DeviceTest
    {
        /// <summary>
        /// Preference file name, followed by the key that holds the last scheduled refresh date.
        /// </summary>
        const string Prefs = "____CYDAVIA_PushNotifications____";
        const string Scheduled = "____CYDAVIA_LastTokenRefreshScheduled____";

        [Fact]
        public void PushMessagesArePostedOnTheDefaultChannelOnlyInTheBackground()
        {
            var output = Run("launch");
            Assert.Contains("[push] initialized", output);
            Assert.Contains("notification channel DefaultChannel \"General\"", output);

            Assert.DoesNotContain("posted", Run("push title=Hello body=There"));
            Assert.Contains("posted on DefaultChannel: Hello | There", Run("home", "push title=Hello body=There"));
        }

        [Fact]
        public void TokenIsRefreshedOnFirstStartAndAfterANewVersionOnly()
        {
            var output = Run("launch", "work");
            Assert.Contains("work RefreshPushNotificationToken queued", output);
            // On first start the refresh unregisters and clears the old token before registering
            // again.
            Assert.Contains("[push] unregistered, token cleared", output);
            Assert.Contains("Registered for push notification completed", output);
            Assert.Contains("work RefreshPushNotificationToken: Success", output);

            // A stored scheduled date keeps the next boot from queueing another refresh.
            output = Run($"prefs {Prefs} {Scheduled} 2026-01-01T00:00:00.0000000", "boot", "launch");
            Assert.DoesNotContain("RefreshPushNotificationToken queued", output);

            output = Run("version 2.0", "boot", "launch");
            Assert.Contains("New ", output);
            Assert.Contains(", 2.0].", output);
            // After the version-triggered refresh, the next boot finds it already scheduled.
            Assert.Contains("Refresh push notification already scheduled.", Run("boot", "launch"));

            // An unparseable stored date does not block the refresh, which is queued again.
            Assert.Contains("RefreshPushNotificationToken queued", Run($"prefs {Prefs} {Scheduled} garbage", "boot", "launch"));
        }

        [Fact]
        public void StoredDatesReadBackWithTheSameOptions()
        {
            Run("launch", "work");
            const NSConvertOptionsDateTime options = NSConvertOptionsDateTime.DateTime | NSConvertOptionsDateTime.Date | NSConvertOptionsDateTime.Time;

            var stored = AndroidSystem.LoadPrefs(Prefs)["____CYDAVIA_LastTokenRefreshDateTime____"].ToDateTimeFromInvariant(options);
            // The stored refresh time must fall within one minute of now.
            Assert.InRange(DateTime.Now.MinutesSince(stored), 0, 1);

            var now = DateTime.Now;
            // Writing and reading with the same options must round-trip the exact DateTime.
            Assert.Equal(now, now.ObjectToString(options).ToDateTimeFromInvariant(options));
            Assert.Throws<FormatException>(() => "garbage".ToDateTimeFromInvariant(options));
        }
    }
}
