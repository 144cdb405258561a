/*
 * Exercises the NFC handler against the simulated adapter and tags. Foreground dispatch follows
 * the activity's resume and pause. The info JSON reflects whether the adapter is present and
 * enabled. Reading a tag that carries a known location UID activates that device on the location's
 * server. Verify, write and erase each complete through MessagingCenter messages, and only one
 * operation may be pending at a time. Write failures such as read-only or undersized tags complete
 * with a null Id and LocationUID rather than throwing.
 */
using Android;
using Android.Nfc;
using Android.Nfc.Tech;
using DORMEVEX.Droid;
using DORMEVEX.Host;
using Xamarin.Forms;
using Xunit;

namespace DORMEVEX.Tests
{
    public class NfcTests : DeviceTest
    {
        [Fact]
        public void HandlerDispatchFollowsTheActivityAndInfoFollowsTheAdapter()
        {
            Assert.Contains("NFC foreground dispatch enabled for MainActivity: 3 filters, tech lists [android.nfc.tech.NdefFormatable; android.nfc.tech.Ndef]", Run("launch"));
            Assert.Contains("NFC foreground dispatch disabled", Run("home"));
            // Once the activity is paused, dispatch is off and a scanned tag reaches no app.
            Assert.Contains("no app takes the tag", Run("tag 04A1B2"));
            Assert.Contains("NFC foreground dispatch enabled", Run("resume"));

            Assert.Contains("opens system activity android.settings.NFC_SETTINGS", Run("call nfc-settings"));
            Assert.Contains("{\"IsAvailable\":true,\"IsEnabled\":true,", Run("call nfc-info"));
            Assert.Contains("{\"IsAvailable\":true,\"IsEnabled\":false,", Run("nfc off", "call nfc-info"));
            // With no adapter at all, every capability flag is false, not just IsEnabled.
            Assert.Contains("{\"IsAvailable\":false,\"IsEnabled\":false,\"CanRead\":false,\"CanWrite\":false}", Run("nfc none", "call nfc-info"));
        }

        [Fact]
        public void TagOfAKnownLocationActivatesTheNfcDeviceOnItsServer()
        {
            var output = WithOffice(5401, "launch", $"tag 04a1b2 {Office}");

            Assert.Contains("NFC android.nfc.action.TECH_DISCOVERED to MainActivity", output);
            Assert.Contains($"[server] office: NFC device 04A1B2 activated by {Resolve<IVIKIDevice>().Uuid}: known", output);
            Assert.Contains("NfcDeviceActivated succeeded for location http://127.0.0.1:5401/office.", output);
            Assert.Contains("vibrate", output);
            // The server does not know device 0C0D, so the activation call is reported as failed.
            Assert.Contains("NfcDeviceActivated failed for location http://127.0.0.1:5401/office.", Run($"tag 0C0D {Office}"));

            // The first tag names an unknown location UID. The second names Lab, which has no
            // token, so neither reaches any server.
            output = Run("tag 0507 99999999-2222-3333-4444-555555555555", "location 21111111-2222-3333-4444-555555555555 http://127.0.0.1:5401/lab Lab", "tag 0508 21111111-2222-3333-4444-555555555555");
            Assert.Contains("Nfc device is not attached to a known location.", output);
            Assert.Contains("A valid token could not be found.", output);
            Assert.DoesNotContain("[server]", output);
        }

        [Fact]
        public void VerifySendsTheTagReadOrNullAndOnlyOneOperationAtATime()
        {
            Run("launch");
            bool? onMainThread = null;
            // The ??= keeps only the first completion's thread check, recording whether the
            // message was delivered on the main thread.
            MessagingCenter.Subscribe<CYDAVIANfcHandler, CYDAVIANfcTag>(this, "NfcVerifyOperationCompleted", (h, t) => onMainThread ??= AndroidSystem.IsMainThread);
            // The write starts while the verify is still pending, so it is rejected. The following
            // tag read then completes the verify.
            var output = Run($"tag 04a1b2 {Office}", "call nfc-verify", "call nfc-write " + Office, "tag 04a1b2");
            Assert.True(onMainThread);

            Assert.Contains("nfc-write failed: InvalidOperationException: BeginWriteOperation", output);
            Assert.Contains($"[ui] NfcVerifyOperationCompleted: {{\"Id\":\"04A1B2\",\"LocationUID\":\"{Office}\"}}", output);
            // Ending a verify with no tag read completes it with null.
            Assert.Contains("[ui] NfcVerifyOperationCompleted: null", Run("call nfc-verify", "call nfc-verify-end"));
            // Once operations finish, the handler status returns to Normal.
            Assert.Contains("nfc-status -> \"Normal\"", Run("call nfc-status"));
        }

        [Fact]
        public void WriteAndEraseChangeTheTagAndFailuresCompleteWithNulls()
        {
            var output = WithOffice(5402, "launch", "tag 0606", "call nfc-write " + Office, "tag 0606", "tag 0606");
            Assert.Contains($"[ui] NfcWriteOperationCompleted: {{\"Id\":\"0606\",\"LocationUID\":\"{Office}\"}}", output);
            Assert.Contains("office: NFC device 0606 activated", output);

            Run("call nfc-erase", "tag 0606");
            // Erasing leaves exactly one record, of the empty TNF type.
            Assert.Single(Ndef.Get(NfcAdapter.Tags["0606"]).CachedNdefMessage.GetRecords(), r => r.Tnf == NdefRecord.TnfEmpty);

            output = Run("call nfc-write " + Office, "tag 0707 readonly", "call nfc-write " + Office, "tag 0808 size=40");
            Assert.Contains("Tag is read only.", output);
            Assert.Contains("Tag capacity is 40 bytes, message is 88 bytes.", output);
            // Both the read-only tag and the 40-byte tag must complete with nulls. Splitting on
            // the message and subtracting one counts the occurrences, which must be exactly two.
            Assert.Equal(2, output.Split("[ui] NfcWriteOperationCompleted: {\"Id\":null,\"LocationUID\":null}").Length - 1);

            output = Run("call nfc-write " + Office, "tag 0909 blank");
            // A blank tag is formatted to the message size of 88 bytes before the write succeeds.
            Assert.Contains("tag formatted with 88 bytes", output);
            Assert.Contains("[ui] NfcWriteOperationCompleted: {\"Id\":\"0909\"", output);
        }
    }
}
