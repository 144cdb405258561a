/*
 * Each test drives the app through host commands such as launch, home, crash, lowmemory, alarms
 * and boot, then checks the printed lines and the state of services resolved afterwards. The NFC
 * test is the exception: it writes a location record onto a Tag through Ndef and reads it back
 * without any command. Where a test needs a second, untouched device, it assigns a new Session to
 * Device, and the following commands run against that session's fresh data directory.
 */
using System;
using Android.Nfc;
using Android.Nfc.Tech;
using Android.OS;
using DORMEVEX.Droid;
using DORMEVEX.Host;
using Xunit;

namespace DORMEVEX.Tests
{
    public class AppTests : DeviceTest
    {
        [Fact]
        public void NfcTagRecordWrittenOnATagReadsBackWithItsLocationAndHexId()
        {
            var uid = Guid.NewGuid();
            // A tag of 137 bytes with id bytes 04 A1 0B and no NDEF message yet; the two flags are
            // the read-only and not-blank arguments the host's tag command passes, so this tag is
            // writable and not blank.
            var tag = new Tag(new byte[] { 0x04, 0xA1, 0x0B }, null, 137, false, true);
            var ndef = Ndef.Get(tag);
            ndef.Connect();
            ndef.WriteNdefMessage(new NdefMessage(new[] { CYDAVIANfcNdef.ToCydaviaNfcRecord(new CYDAVIANfcTag { LocationUID = uid }) }));

            // A new Ndef for the same tag, so the record is read back from the tag and not from
            // the object that wrote it.
            var read = Ndef.Get(tag);
            // The message array handed to FromNdef holds only the cached message; the hex id
            // expected below comes from the tag's id bytes, 04 A1 0B giving "04A10B".
            var result = CYDAVIANfcNdef.ToCydaviaNfcTag(CYDAVIANfcNdef.FromNdef(read, new IParcelable[] { read.CachedNdefMessage }));

            Assert.Equal(uid, result.LocationUID);
            Assert.Equal("04A10B", result.Id);
        }

        [Fact]
        public void LaunchStartsTheProcessSplashMainActivityAndHandlers()
        {
            var output = Run("launch");

            Assert.Contains("notification channel CYDAVIA_Notification_Debug_Channel", output);
            Assert.Contains("[push] registered", output);
            // Checks the order: the splash screen is destroyed before MainActivity is created.
            Assert.True(output.IndexOf("SplashScreenActivity destroyed") < output.IndexOf("MainActivity created"));
            Assert.Contains("NFC foreground dispatch enabled for MainActivity", output);
            Assert.Contains("StartAsync - end.", output);
            Assert.Contains("job 1003 scheduled: CYDAVIAScheduledServicesWatchdogService", output);
            Assert.Contains("work RefreshPushNotificationToken queued", output);
            // Launching leaves the app in the foreground, which the next test reverses with home.
            Assert.True(Resolve<IVIKIApp>().IsInForeground);
        }

        [Fact]
        public void HomeAndResumeSleepAndResumeTheApp()
        {
            Run("launch");

            // Home pauses the activity, so NFC foreground dispatch is disabled and the app is no
            // longer in the foreground; resume enables both again.
            Assert.Contains("NFC foreground dispatch disabled", Run("home"));
            Assert.False(Resolve<IVIKIApp>().IsInForeground);
            Assert.Contains("NFC foreground dispatch enabled", Run("resume"));
            Assert.True(Resolve<IVIKIApp>().IsInForeground);
        }

        [Fact]
        public void CrashLogsFatalEndsTheProcessAndTheAlarmRestartsWithCrashDetected()
        {
            Run("launch");

            var output = Run("crash Boom");
            // The crash is posted to the main thread with the message "Boom", and the app's
            // handler logs it as fatal before an alarm is set and the process ends with code 2.
            Assert.Contains("FATAL [MainApplication] An unhandled error occurred: System.InvalidOperationException: Boom", output);
            Assert.Contains("alarm set in", output);
            Assert.Contains("process ended with code 2", output);
            // With the process ended, there is no application context any more.
            Assert.Null(global::Android.App.Application.Context);

            // Firing the alarm set during the crash starts the splash screen again, and the app
            // reports that it restarted after a crash.
            output = Run("alarms");
            Assert.Contains("SplashScreenActivity created", output);
            Assert.Contains("Application restarted after a crash (crashDetected)", output);
        }

        [Fact]
        public void LowMemoryWarnsThroughTheAppLogger()
        {
            Run("launch");

            Assert.Contains("WARN [MainApplication] ***** Low memory! *****", Run("lowmemory"));
        }

        [Fact]
        public void BootOpensTheAppOnlyWithContinuousRunning()
        {
            // With ContinuousRunning set, boot delivers BOOT_COMPLETED to both receivers, queues
            // no ranging work and opens MainActivity.
            var output = Run("set ContinuousRunning true", "boot");
            Assert.Contains("BOOT_COMPLETED to CYDAVIAContinuousRunningAutoStartReceiver", output);
            Assert.Contains("BOOT_COMPLETED to CYDAVIABeaconsMonitoringReceiver", output);
            Assert.DoesNotContain("RangingBeacons", output);
            Assert.Contains("ContinuousRunning is set. Application will start.", output);
            Assert.Contains("MainActivity created", output);

            // A fresh session has no ContinuousRunning setting, so the same boot opens no screen
            // at all.
            Device = new Session();
            output = Run("boot");
            Assert.Contains("ContinuousRunning is not set.", output);
            Assert.DoesNotContain("SplashScreenActivity", output);
        }
    }
}
