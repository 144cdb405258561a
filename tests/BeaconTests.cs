/*
 * Tests of beacon monitoring: starting the handler, enabling and disabling locations, Bluetooth
 * and permission refusals, BLE scan filtering, ranging work and the receiver's parsing of iBeacon
 * advertisements. Most tests call WithOffice with a port of their own and a list of host commands,
 * then check the printed lines, the saved settings and the JSON queued as RangingBeacons work. A
 * beacon in a command is written uuid:major:minor:rssi, and the work command runs the queued work
 * against the location server. Each test that needs a second device assigns a new Session to
 * Device first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android;
using Android.Bluetooth.LE;
using Android.Content;
using AndroidX.Work;
using DORMEVEX.Droid;
using DORMEVEX.Host;
using Newtonsoft.Json;
using Xunit;

namespace DORMEVEX.Tests
{
    public class BeaconTests : DeviceTest
    {
        /// <summary>
        /// A UUID the scan filters accept besides the office's; beacons with it are queued as
        /// ranging work but are not among those sent to the office location.
        /// </summary>
        const string Outdoor = "90c41fdb-abd9-4b66-972a-3cf719983a16";

        [Fact]
        public void HandlerRefusesToStartInShowroomBelowOreoOrWithoutBluetooth()
        {
            // A showroom configuration makes the handler refuse to start.
            Assert.Contains("Application is configured as a demo (showroom) app!", Run("launch", "config IsShowroom=true", "call beacons-start"));

            Device = new Session();
            // SDK 25 is NMr1, below Oreo, so the handler rejects the build version.
            Assert.Contains("Unsupported build version: NMr1.", Run("sdk 25", "launch"));

            Device = new Session();
            // "bluetooth none" removes the adapter altogether, so enabling any location fails
            // before monitoring starts.
            var output = Run("bluetooth none", "launch", "call beacons-enable x");
            Assert.Contains("Bluetooth adapter not found on this device!", output);
            Assert.Contains("BeaconsMonitoring not started.", output);
        }

        [Fact]
        public void EnableAndDisableKeepTheLocationsAndRestartTheScan()
        {
            // The first enable names a location the app does not know and returns false; the
            // second asks the user about battery optimizations and starts a scan with 2 filters,
            // and only the office URL is saved as enabled.
            var output = WithOffice(5301, "launch", "call beacons-enable http://127.0.0.1:5301/nowhere", "call beacons-enable http://127.0.0.1:5301/office");
            Assert.Contains("beacons-enable -> false", output);
            Assert.Contains("[user] battery? yes", output);
            Assert.Contains("BLE scan started with 2 filters", output);
            Assert.Equal(new[] { "http://127.0.0.1:5301/office" }, new CYDAVIAAppSettings().BeaconsMonitoringEnabledLocations);

            // Disabling the last enabled location stops the scan without starting it again and
            // leaves the enabled list empty.
            output = Run("call beacons-disable http://127.0.0.1:5301/office");
            Assert.Contains("BLE scan stopped", output);
            Assert.DoesNotContain("BLE scan started", output);
            Assert.Empty(new CYDAVIAAppSettings().BeaconsMonitoringEnabledLocations);

            var settings = new CYDAVIAAppSettings();
            var lab = new CYDAVIALocation { Uid = Guid.NewGuid(), Url = "http://127.0.0.1:5301/lab", Name = "Lab" };
            settings.Locations = settings.Locations.Append(lab);
            Run("call beacons-enable http://127.0.0.1:5301/office", "call beacons-enable http://127.0.0.1:5301/lab");
            // The office stays in the enabled list but is dropped from the locations, so the next
            // enable reports it as not found, yet the scan still starts with 2 filters.
            settings.Locations = new[] { lab };
            output = Run("call beacons-enable http://127.0.0.1:5301/lab");
            Assert.Contains("Monitored location http://127.0.0.1:5301/office not found.", output);
            Assert.Contains("BLE scan started with 2 filters", output);
        }

        [Fact]
        public void RefusedBluetoothPermissionOrBluetoothMeansNoScan()
        {
            // A refused BLUETOOTH_SCAN permission stops monitoring before any scan starts.
            var output = WithOffice(5302, "answer BLUETOOTH_SCAN no", "launch", "call beacons-enable http://127.0.0.1:5302/office");
            Assert.Contains("BluetoothScan permissions not granted Denied!", output);
            Assert.DoesNotContain("BLE scan started", output);

            Device = new Session();
            // On SDK 30, with Bluetooth off and the user refusing to turn it on, the scan never
            // starts.
            output = WithOffice(5303, "sdk 30", "bluetooth off", "answer bluetooth no", "launch", "call beacons-enable http://127.0.0.1:5303/office");
            Assert.Contains("Bluetooth is not ON!", output);
            Assert.DoesNotContain("BLE scan started", output);
        }

        [Fact]
        public void ScannedBeaconsMatchingTheFiltersAreQueuedAsRangingWork()
        {
            // Four beacons are scanned, and only the office and Outdoor UUIDs match the filters;
            // the last two match none.
            var output = WithOffice(5304, "launch", "call beacons-enable http://127.0.0.1:5304/office",
                $"beacons {Office}:1:258:-60 {Outdoor}:5:6:-70 aaaaaaaa-2222-3333-4444-555555555554:7:8:-80 31313131-2222-3333-4444-555555555555:9:9:-80");

            Assert.Contains("BLE scan matched 2 of 4", output);
            Assert.Contains("work RangingBeacons queued", output);
            var beacons = _QueuedBeacons();
            Assert.Equal(new[] { Guid.Parse(Office), Guid.Parse(Outdoor) }, beacons.Select(b => b.Uuid));
            // The first queued beacon keeps the major 1, minor 258 and RSSI -60 given in the
            // command.
            Assert.Equal((1, 258, -60), (beacons[0].Major, beacons[0].Minor, beacons[0].Rssi));

            Device = new Session();
            // The same match and queueing happen on SDK 30, tested on a port of its own.
            output = WithOffice(5306, "sdk 30", "launch", "call beacons-enable http://127.0.0.1:5306/office", $"beacons {Office}:1:2:-60");
            Assert.Contains("BLE scan matched 1 of 1", output);
            Assert.Contains("work RangingBeacons queued", output);
        }

        [Fact]
        public void RangingWorkSendsTheLocationsBeaconsAndChecksTheLocationWhenPresenceChanges()
        {
            // After the scan, running the work sends only the office beacon to the server, which
            // records the device as newly present; the changed presence schedules job 1001 to run
            // at once.
            var output = WithOffice(5305, "launch", "call beacons-enable http://127.0.0.1:5305/office", $"beacons {Office}:1:258:-60 {Outdoor}:5:6:-70", "work");

            Assert.Contains($"[server] office: 1 beacons [{Office}:1:258:-60] from {Resolve<IVIKIDevice>().Uuid}: present, changed", output);
            Assert.Contains("job 1001 scheduled: CYDAVIAGenericLongRunningTaskScheduledService in 0..0 ms", output);
            Assert.Contains("work RangingBeacons: Success", output);

            // A second ranging with only the RSSI changed leaves the device present but unchanged,
            // so no job is scheduled.
            output = Run($"beacons {Office}:1:258:-61", "work");
            // Appending a line break lets "present" match at the very end of the output; requiring
            // the break right after it confirms that no ", changed" follows.
            Assert.Contains("present\n", output + "\n");
            Assert.DoesNotContain("job 1001 scheduled", output);

            // Replacing the queued work with input that is not valid JSON makes the worker end in
            // Failure.
            WorkManager.GetInstance(null).EnqueueUniqueWork("RangingBeacons", ExistingWorkPolicy.Replace, OneTimeWorkRequest.Builder.From<CYDAVIABeaconMonitoringProcessBeaconsWorker>()
                .SetInputData(new Data(new Dictionary<string, object> { { "rangingBeacons", "[{not json" } })).Build());
            Assert.Contains("work RangingBeacons: Failure", Run("work"));
        }

        [Fact]
        public void ReceiverFindsTheBeaconPatternAtEitherOffsetAndReadsMajorMinorBigEndian()
        {
            // Major 0x0102 and minor 0xFFFE must read back big-endian as 258 and 65534.
            var advertisement = BluetoothLeScanner.IBeaconAdvertisement(Guid.Parse(Office), 0x0102, 0xFFFE);
            // Dropping the first three bytes moves the iBeacon pattern to another offset, so the
            // receiver has to find it in both positions.
            var withoutFlags = advertisement.Skip(3).ToArray();
            var intent = new Intent();
            intent.PutExtra(CYDAVIABeaconsMonitoringReceiver.CallbackType, 1);
            intent.PutExtra(CYDAVIABeaconsMonitoringReceiver.ListScanResult, (object)new List<ScanResult> { new ScanResult(new ScanRecord(advertisement), -50), new ScanResult(new ScanRecord(withoutFlags), -51) });

            // The receiver runs with a null context and callback type 1, and the assertions below
            // expect both results to be queued as one piece of work.
            new CYDAVIABeaconsMonitoringReceiver().OnReceive(null, intent);

            var beacons = _QueuedBeacons();
            Assert.All(beacons, b => Assert.Equal((Guid.Parse(Office), 258, 65534), (b.Uuid, b.Major, b.Minor)));
            Assert.Equal(2, beacons.Length);
        }

        /// <summary>
        /// Reads the rangingBeacons JSON of the one queued RangingBeacons work; Single throws if
        /// there is none or more than one.
        /// </summary>
        static CYDAVIARangingBeacon[] _QueuedBeacons() =>
            JsonConvert.DeserializeObject<CYDAVIARangingBeacon[]>((string)AndroidSystem.Work.Single(w => w.Name == "RangingBeacons").Request.InputData.KeyValueMap["rangingBeacons"]);
    }
}
