/*
 * Receives batched scan results through the handler's PendingIntent and forwards the iBeacon
 * frames found among them to WorkManager. For each intent carrying a callback type, every
 * ScanResult is checked by BeaconUtils.IsBeaconPattern. Matching results are decoded by
 * CreateBeaconFromScanRecord into UUID, major and minor, then stamped with the local time and
 * RSSI. The list is serialized to JSON and handed to a unique one-time
 * CYDAVIABeaconMonitoringProcessBeaconsWorker job that waits for a network connection.
 */
using Android.App;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Android.Util;
using AndroidX.Work;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DORMEVEX.Droid
{
    [BroadcastReceiver(Exported = false)]
    [IntentFilter(new string[] { Intent.ActionBootCompleted })]
    public class CYDAVIABeaconsMonitoringReceiver : BroadcastReceiver
    {
        private const string Tag = "CYDAVIABeaconsMonitoringReceiver";
        // Extra keys under which the platform delivers scan results to a PendingIntent.
        public const string CallbackType = "android.bluetooth.le.extra.CALLBACK_TYPE";
        public const string ListScanResult = "android.bluetooth.le.extra.LIST_SCAN_RESULT";
        public const string ErrorCode = "android.bluetooth.le.extra.ERROR_CODE";

        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                Log.Info(Tag, "********** Scan retrieved. **********");
                // -1 means the callback-type extra is absent, as with the boot broadcast, and such
                // intents are ignored.
                var callbackExtra = intent.GetIntExtra(_GetCallbackIntentKey(), -1);

                if (callbackExtra != -1)
                {
                    List<CYDAVIARangingBeacon> rangingBeacons = null;

                    int errorCode = intent.GetIntExtra(_GetErrorCodeIntentKey(), -1);
                    // An error code is only logged, and parsing continues.
                    if (errorCode != -1)
                    {
                        Log.Warn(Tag, $"Passive background scan failed.  Code: {errorCode}.");
                    }

                    IList scanResults = CYDAVIAIntentExtensions.GetParcelableArrayListExtra(intent, _GetListScanResultIntentKey(),
                        Java.Lang.Class.FromType(typeof(ScanResult)));

                    // With no results, rangingBeacons stays null and the worker is still enqueued
                    // with the JSON text "null".
                    if (scanResults.Count > 0)
                    {
                        Log.Info(Tag, $"Found {scanResults.Count}.");

                        rangingBeacons = new List<CYDAVIARangingBeacon>();

                        foreach (ScanResult result in scanResults)
                        {
                            var beaconPattern = BeaconUtils.IsBeaconPattern(result);
                            if (beaconPattern.Item1)
                            {
                                // Reads the raw advertisement bytes at the offset where the
                                // pattern was found.
                                var beacon = BeaconUtils.CreateBeaconFromScanRecord(result.ScanRecord.GetBytes(), beaconPattern.Item2);

                                rangingBeacons.Add(new CYDAVIARangingBeacon(
                                    DateTime.Now,
                                    beacon.Uuid,
                                    beacon.Major,
                                    beacon.Minor,
                                    result.Rssi));
                            }
                        }
                    }

                    var constraintsBuilder =
                        new Constraints.Builder();

                    constraintsBuilder.SetRequiredNetworkType(NetworkType.Connected);

                    var constraints = constraintsBuilder.Build();

                    var inputData = new Data(new Dictionary<string, object>
                    {
                        { "rangingBeacons", JsonConvert.SerializeObject(rangingBeacons) }
                    });

                    var workRequest = OneTimeWorkRequest.Builder.From<CYDAVIABeaconMonitoringProcessBeaconsWorker>()
                            .SetConstraints(constraints)
                            .SetInputData(inputData)
                            .Build();

                    // Replace drops a still-pending request under the same name, so only the
                    // latest batch waits for the network.
                    WorkManager.GetInstance(context)
                        .EnqueueUniqueWork("RangingBeacons", ExistingWorkPolicy.Replace, workRequest);
                }
            }
            catch (Exception e)
            {
                Log.Error(Tag, e.ToString());
            }
        }

        private string _GetCallbackIntentKey()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return CallbackType;
            }

            return CallbackType;
        }

        private string _GetErrorCodeIntentKey()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return ErrorCode;
            }

            return ErrorCode;
        }

        private string _GetListScanResultIntentKey()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return ListScanResult;
            }

            return ListScanResult;
        }

        private struct Beacon
        {
            public Beacon(Guid uuid, int major, int minor) : this()
            {
                Uuid = uuid;
                Major = major;
                Minor = minor;
            }

            public Guid Uuid { get; private set; }
            public int Major { get; private set; }
            public int Minor { get; private set; }
        }

        private static class BeaconUtils
        {
            /// <summary>
            /// Tries start offsets 2 to 5 and returns the first one where bytes start+2 and start+3
            /// equal 0x02 and 0x15. Example: 0x02 at index 7 and 0x15 at index 8 gives (true, 5).
            /// With no match it returns (false, 6), the loop's exit value, so the offset is
            /// meaningful only when Item1 is true.
            /// </summary>
            public static Tuple<bool, int> IsBeaconPattern(ScanResult scanResult)
            {
                byte[] scanRecord = scanResult.ScanRecord.GetBytes();
                int startByte;
                for (startByte = 2; startByte <= 5; startByte++)
                {
                    if ((scanRecord[startByte + 2] & 0xff) == 0x02 &&
                            (scanRecord[startByte + 3] & 0xff) == 0x15)
                    {
                        // yes, this is iBeacon
                        return new Tuple<bool, int>(true, startByte);
                    }
                }

                return new Tuple<bool, int>(false, startByte);
            }

            /// <summary>
            /// From startByte, the 16 UUID bytes sit at +4 to +19, major at +20 and +21, and minor
            /// at +22 and +23, each big-endian. The UUID is built from a hex string because new
            /// Guid(string) keeps the written byte order. Example: major bytes 0x01,0x02 give
            /// 1*256+2 = 258.
            /// </summary>
            public static Beacon CreateBeaconFromScanRecord(byte[] scanRecord, int startByte)
            {
                var uuidBytes = new byte[16];
                Array.Copy(scanRecord, startByte + 4, uuidBytes, 0, 16);
                var hexString = BitConverter.ToString(uuidBytes).Replace("-", "");

                var uuidStringFormat = hexString.Substring(0, 8) + "-" +
                    hexString.Substring(8, 4) + "-" +
                    hexString.Substring(12, 4) + "-" +
                    hexString.Substring(16, 4) + "-" +
                    hexString.Substring(20, 12);
                Guid uuid = new Guid(uuidStringFormat);

                int major = (scanRecord[startByte + 20] & 0xff) * 0x100 + (scanRecord[startByte + 21] & 0xff);
                int minor = (scanRecord[startByte + 22] & 0xff) * 0x100 + (scanRecord[startByte + 23] & 0xff);

                return new Beacon(uuid, major, minor);
            }
        }
    }
}
