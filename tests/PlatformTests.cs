/*
 * Calls the platform-specific services through the simulated device: debug notifications, queued
 * long tasks, Wi-Fi SSID, notification sound, window brightness, permission prompts and service
 * start and stop. Each step checks the logged effect, including how SDK level and the presence of
 * an activity change the outcome.
 */
using Xunit;

namespace DORMEVEX.Tests
{
    public class PlatformTests : DeviceTest
    {
        [Fact]
        public void PlatformServicesNotifyQueueTasksReadWifiPlaySoundAndSetBrightness()
        {
            Run("launch");

            Assert.Contains("notification 9000 posted on CYDAVIA_Notification_Debug_Channel: com.vallemex.cydavia | Hello", Run("call debug-notification Hello"));
            // Reposting uses the same notification id 9000, so the second call replaces the first.
            Assert.Contains("notification 9000 replaced", Run("call debug-notification Again"));
            // With DiagnosticsShowDebugNotifications off, nothing is posted at all.
            Assert.DoesNotContain("notification 9000", Run("config DiagnosticsShowDebugNotifications=false", "call debug-notification Nothing"));

            Assert.Contains("work CheckActiveLocationChanges queued", Run("call long-task CheckActiveLocationChanges"));
            // The queued work runs only on the "work" command. No locations are configured, so it
            // counts 0 of 0.
            Assert.Contains("CheckActiveLocationChanges - 0 of 0 locations no longer active.", Run("work"));

            Assert.Contains("wifi-ssid -> null", Run("call wifi-ssid"));
            Assert.Contains("wifi-ssid -> \"Office-5G\"", Run("wifi Office-5G", "call wifi-ssid"));
            Assert.Contains("ringtone plays content://settings/system/notification_sound", Run("call sound"));
            Assert.Contains("window brightness 0.3", Run("call brightness 0.3"));

            var output = Run("boot", "call brightness 0.5");
            // After a boot with no activity, SetBrightness logs a warning instead of failing, and
            // nothing fatal is logged.
            Assert.Contains("WARN [CYDAVIAPlatformSpecific] SetBrightness", output);
            Assert.DoesNotContain("FATAL", output);
        }

        [Fact]
        public void PermissionRequestsFollowTheUserAndNeedAnActivity()
        {
            // Before launch there is no activity, so the battery request returns false.
            Assert.Contains("battery -> false", Run("call battery"));

            var output = Run("launch", "answer battery no", "call battery", "call bluetooth-enable");
            Assert.Contains("[user] battery? no", output);
            Assert.Contains("battery -> false", output);
            Assert.Contains("bluetooth-enable -> true", output);

            // Declining BLUETOOTH_SCAN yields false. At SDK 30 the scan request asks for fine
            // location instead, and that is granted.
            output = Run("answer BLUETOOTH_SCAN no", "call bluetooth-scan", "sdk 30", "call bluetooth-scan", "call post-notifications");
            Assert.Contains("bluetooth-scan -> false", output);
            Assert.Contains("[user] android.permission.ACCESS_FINE_LOCATION? yes", output);
            Assert.Contains("bluetooth-scan -> true", output);
            Assert.Contains("post-notifications -> true", output);
            // At SDK 28 the same call asks for coarse location.
            Assert.Contains("[user] android.permission.ACCESS_COARSE_LOCATION? yes", Run("sdk 28", "call bluetooth-scan"));
        }

        [Fact]
        public void ServicesStartInTheForegroundFromOreoAndStop()
        {
            Run("launch");

            Assert.Contains("startForegroundService CYDAVIAScheduledServicesWatchdogService action=com.example.START extras={mode=fast}", Run("call start-service foreground com.example.START mode=fast"));
            // Below Oreo, the foreground request falls back to startService. With no action or
            // extras given, both are logged empty.
            Assert.Contains("startService CYDAVIAScheduledServicesWatchdogService action= extras={}", Run("sdk 25", "call start-service foreground"));
            Assert.Contains("stopService CYDAVIAScheduledServicesWatchdogService: stopped", Run("call stop-service"));
        }
    }
}
