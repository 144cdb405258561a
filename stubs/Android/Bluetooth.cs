// Stand-in for Android.Bluetooth and Android.Bluetooth.LE of Mono.Android: one adapter and an LE
// scanner whose scans, started with a PendingIntent, get the advertisements that the host makes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;

namespace Android.Bluetooth
{
    public class BluetoothManager : Java.Lang.Object
    {
        public BluetoothAdapter Adapter => AndroidSystem.BluetoothPresent ? new BluetoothAdapter() : null;
    }

    public class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        public bool IsEnabled => AndroidSystem.BluetoothEnabled;
        public LE.BluetoothLeScanner BluetoothLeScanner => IsEnabled ? new LE.BluetoothLeScanner() : null;
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanMode { LowPower = 0, Balanced = 1, LowLatency = 2 }

    public class ScanSettings : Java.Lang.Object
    {
        public long ReportDelay { get; private set; }
        public ScanMode Mode { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly ScanSettings _settings = new ScanSettings();
            /// <summary>
            /// The delay and mode are kept but never change how Deliver reports results; on Android
            /// a nonzero report delay batches results and the mode sets the scan duty cycle.
            /// </summary>
            public Builder SetReportDelay(long reportDelayMillis) { _settings.ReportDelay = reportDelayMillis; return this; }
            public Builder SetScanMode(ScanMode scanMode) { _settings.Mode = scanMode; return this; }
            public ScanSettings Build() => _settings;
        }
    }

    public class ScanFilter : Java.Lang.Object
    {
        int _manufacturerId = -1;
        byte[] _data, _mask;

        public class Builder : Java.Lang.Object
        {
            readonly ScanFilter _filter = new ScanFilter();
            public Builder SetManufacturerData(int manufacturerId, byte[] manufacturerData, byte[] manufacturerDataMask)
            {
                if (manufacturerDataMask != null && manufacturerDataMask.Length != manufacturerData.Length) throw new ArgumentException("size mismatch for manufacturerData and manufacturerDataMask");
                _filter._manufacturerId = manufacturerId; _filter._data = manufacturerData; _filter._mask = manufacturerDataMask;
                return this;
            }
            public ScanFilter Build() => _filter;
        }

        /// <summary>As Android matches: the record's data for the id must be at least as long, and
        /// each byte equal under the mask (mask &amp; data == mask &amp; record).</summary>
        public bool Matches(ScanRecord record)
        {
            if (_manufacturerId < 0) return true;
            var parsed = record.GetManufacturerSpecificData(_manufacturerId);
            if (parsed == null || parsed.Length < _data.Length) return false;
            for (int i = 0; i < _data.Length; i++)
            {
                var m = _mask == null ? 0xFF : _mask[i];
                if ((m & _data[i]) != (m & parsed[i])) return false;
            }
            return true;
        }
    }

    public class ScanRecord : Java.Lang.Object
    {
        readonly byte[] _bytes;
        public ScanRecord(byte[] bytes) { _bytes = bytes; }
        public byte[] GetBytes() => _bytes;

        /// <summary>Walks the advertisement's length-type-value structures for type 0xFF.</summary>
        public byte[] GetManufacturerSpecificData(int manufacturerId)
        {
            for (int i = 0; i + 1 < _bytes.Length && _bytes[i] > 0; i += _bytes[i] + 1)
                if (_bytes[i + 1] == 0xFF && _bytes[i] >= 3 && (_bytes[i + 2] | _bytes[i + 3] << 8) == manufacturerId)
                    return _bytes.Skip(i + 4).Take(_bytes[i] - 3).ToArray();
            return null;
        }
    }

    public class ScanResult : Java.Lang.Object, OS.IParcelable
    {
        public ScanResult(ScanRecord scanRecord, int rssi) { ScanRecord = scanRecord; Rssi = rssi; }
        public ScanRecord ScanRecord { get; }
        public int Rssi { get; }
    }

    public class BluetoothLeScanner : Java.Lang.Object
    {
        public static List<(IList<ScanFilter> Filters, PendingIntent Callback)> Scans { get; } = new List<(IList<ScanFilter>, PendingIntent)>();

        /// <summary>
        /// No permission or SDK check is made here, and 0 is always returned. Android offers this
        /// overload from API 26, needs BLUETOOTH_SCAN from Android 12, and returns a nonzero error
        /// code when the scan fails to start.
        /// </summary>
        public int StartScan(IList<ScanFilter> filters, ScanSettings settings, PendingIntent callbackIntent)
        {
            Scans.RemoveAll(s => s.Callback.Equals(callbackIntent));
            Scans.Add((filters, callbackIntent));
            AndroidSystem.Print($"[system] BLE scan started with {filters.Count} filters, report delay {settings.ReportDelay} ms");
            return 0;
        }

        public void StopScan(PendingIntent callbackIntent)
        {
            if (Scans.RemoveAll(s => s.Callback.Equals(callbackIntent)) > 0) AndroidSystem.Print("[system] BLE scan stopped");
        }

        /// <summary>An iBeacon advertisement: flags, then Apple's (76) manufacturer data 02 15, the
        /// UUID in its text order, major and minor big-endian, and the measured power.</summary>
        public static byte[] IBeaconAdvertisement(Guid uuid, int major, int minor)
        {
            var hex = uuid.ToString("N");
            var bytes = new List<byte> { 0x02, 0x01, 0x06, 0x1A, 0xFF, 0x4C, 0x00, 0x02, 0x15 };
            for (int i = 0; i < 32; i += 2) bytes.Add(Convert.ToByte(hex.Substring(i, 2), 16));
            bytes.AddRange(new[] { (byte)(major >> 8), (byte)major, (byte)(minor >> 8), (byte)minor, (byte)0xC5 });
            return bytes.ToArray();
        }

        /// <summary>Each running scan gets, as one batch, the results that match any of its filters.</summary>
        public static void Deliver(IList<ScanResult> results)
        {
            if (!AndroidSystem.BluetoothEnabled) { AndroidSystem.Print("[system] Bluetooth is off: nothing is scanned"); return; }
            // Before Android 12 results need location: fine from Android 10, coarse or fine before.
            var sdk = OS.Build.VERSION.SdkInt;
            if (sdk < OS.BuildVersionCodes.S && !AndroidSystem.Granted.Contains(Manifest.Permission.AccessFineLocation)
                && (sdk >= OS.BuildVersionCodes.Q || !AndroidSystem.Granted.Contains(Manifest.Permission.AccessCoarseLocation)))
            { AndroidSystem.Print("[system] no location permission: scan results are not delivered"); return; }
            if (Scans.Count == 0) AndroidSystem.Print("[system] no scan is running");
            foreach (var scan in Scans.ToArray())
            {
                var matched = results.Where(r => scan.Filters.Count == 0 || scan.Filters.Any(f => f.Matches(r.ScanRecord))).ToList<ScanResult>();
                AndroidSystem.Print($"[system] BLE scan matched {matched.Count} of {results.Count}");
                if (matched.Count == 0) continue;
                var fillIn = new Intent();
                fillIn.PutExtra("android.bluetooth.le.extra.CALLBACK_TYPE", 1);
                fillIn.PutExtra("android.bluetooth.le.extra.LIST_SCAN_RESULT", (object)matched);
                scan.Callback.Send(fillIn);
            }
        }
    }
}
