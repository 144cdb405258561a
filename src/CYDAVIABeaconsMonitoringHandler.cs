/*
 * Maintains a single Bluetooth LE scan whose filters match the beacon UUIDs of the locations the
 * user has enabled, plus one fixed extra UUID. StartAsync checks the environment, marks the
 * handler started and subscribes to location-change messages. Enable and Disable edit the
 * persisted BeaconsMonitoringEnabledLocations list and then call
 * _EnsureBeaconsMonitoringOnLocations, which first tries to stop the current scan and then builds
 * new filters and starts again. Starting and stopping both go through equal broadcast
 * PendingIntents, so the stop call matches the scan started earlier. Every public edit requires
 * StartAsync to have run; otherwise it returns false without touching settings.
 */
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Android.Util;
using AndroidX.Work;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DORMEVEX.Droid
{
    /// <summary>
    /// Keeps one low-power Bluetooth LE scan running for the enabled locations. Results go to
    /// CYDAVIABeaconsMonitoringReceiver rather than to a callback, so they can arrive while the
    /// app is not running.
    /// </summary>
    public class CYDAVIABeaconsMonitoringHandler: IVIKIBeaconsMonitoringHandler, IVIKIHandler
    {
        private IVIKILogger<CYDAVIABeaconsMonitoringHandler> _logger;
        private IVIKIAppConfiguration _appConfiguration;
        private IVIKIAppSettings _appSettings;
        private Context _context;

        /// <summary>
        /// Set by StartAsync and cleared by StopAsync, and Enable and Disable refuse to run while
        /// it is false. Volatile so that reads from other threads see the latest value.
        /// </summary>
        private volatile bool _started;

        public CYDAVIABeaconsMonitoringHandler(IVIKILogger<CYDAVIABeaconsMonitoringHandler> logger, IVIKIAppConfiguration appConfiguration, 
            IVIKIAppSettings appSettings, Context context)
        {
            _logger = logger;
            _appConfiguration = appConfiguration;
            _appSettings = appSettings;
            _context = context;
        }

        /// <summary>
        /// Returns early without marking the handler started in showroom mode, below Android 8.0
        /// (O), or when there is no Bluetooth adapter. A second call after a successful start only
        /// logs a warning. Any exception is logged and rethrown.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                _logger.Trace("StartAsync - begin.");

                if (_appConfiguration.IsShowroom)
                {
                    _logger.Warn($"BeaconsMonitoring cannot start! Application is configured as a demo (showroom) app!");

                    return;
                }

                if (Build.VERSION.SdkInt < BuildVersionCodes.O)
                {
                    _logger.Warn($"BeaconsMonitoring cannot start! Unsupported build version: {Build.VERSION.SdkInt}.");

                    return;
                }

                var bluetoothAdapter = _GetBluetoothAdapter();
                if (bluetoothAdapter == null)
                {
                    _logger.Warn($"BeaconsMonitoring cannot start! Bluetooth adapter not found on this device!");

                    return;
                }

                if (_started)
                {
                    _logger.Warn("StartAsync - already started.");

                    return;
                }

                // Set before the subscription and the first scan so that the Enable and Disable
                // calls made by the message handler pass their started check.
                _started = true;

                MessagingCenter.Subscribe<CYDAVIAMessages.CYDAVIALocationsChanged>(this, "LocationsChanged",
                    _OnLocationsChanged);

                // Applies the persisted list right away, so monitoring resumes for locations
                // enabled in an earlier run.
                await _EnsureBeaconsMonitoringOnLocations();
            }
            catch (Exception e)
            {
                _logger.Error("StartAsync - failed", e);

                throw;
            }
            finally
            {
                _logger.Trace("StartAsync - end.");
            }
        }

        /// <summary>
        /// Clears the started flag and drops the location-change subscription, so later Enable and
        /// Disable calls return false.
        /// </summary>
        public Task StopAsync()
        {
            try
            {
                _logger.Trace("StopAsync - begin.");

                if (!_started)
                {
                    _logger.Warn("StopAsync - not started.");

                    return Task.CompletedTask;
                }

                _started = false;

                MessagingCenter.Unsubscribe<CYDAVIAMessages.CYDAVIALocationsChanged>(this, "LocationsChanged");

                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                _logger.Error("StopAsync - failed", e);

                throw;
            }
            finally
            {
                _logger.Trace("StopAsync - end.");
            }
        }

        /// <summary>
        /// Resume and sleep need no work here.
        /// </summary>
        public Task ResumeAsync()
        {
            return Task.CompletedTask;
        }

        public Task SleepAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns false without changing settings when the handler is not started or the URL
        /// matches no known location (compared case-insensitively). Otherwise it stores the URL in
        /// the enabled list if it is absent and rebuilds the scan. It returns true even when the
        /// URL was already present.
        /// </summary>
        public async Task<bool> EnableBeaconsMonitoringForLocationAsync(string locationUrl)
        {
            if (!_started)
            {
                _logger.Warn($"EnableBeaconsMonitoringForLocationAsync {locationUrl}. " +
                    $"BeaconsMonitoring not started. Beacons monitoring will not work.");

                return false;
            }

            var location = _appSettings.Locations.FirstOrDefault(l => string.Equals(l.Url, locationUrl, StringComparison.OrdinalIgnoreCase));
            if (location == null)
            {
                _logger.Warn($"EnableBeaconsMonitoringForLocationAsync - Location with URL {locationUrl} not found. " +
                    $"Beacons monitoring will not work for location.");

                return false;
            }

            var currentArray = _appSettings.BeaconsMonitoringEnabledLocations;

            if (currentArray == null || currentArray.Length == 0)
            {
                // With a missing or empty list, the URL becomes the only entry.
                _appSettings.BeaconsMonitoringEnabledLocations = new [] { locationUrl };

                _logger.Info($"EnableBeaconsMonitoringForLocationAsync - Location with URL {locationUrl} added to monitored locations.");

                await _EnsureBeaconsMonitoringOnLocations();

                return true;
            }

            var existsItem = currentArray.FirstOrDefault(
                i => string.Equals(i, locationUrl, StringComparison.OrdinalIgnoreCase));
            if (existsItem != null)
            {
                _logger.Trace($"EnableBeaconsMonitoringForLocationAsync - Location with URL {locationUrl} already monitored.");

                // The scan is still rebuilt, so enabling again re-applies the filters and repeats
                // the permission checks.
                await _EnsureBeaconsMonitoringOnLocations();

                return true;
            }

            currentArray = currentArray.Append(locationUrl);
            // Writing the property back persists the new list, and the stored URL keeps the
            // caller's casing.
            _appSettings.BeaconsMonitoringEnabledLocations = currentArray;

            _logger.Info($"EnableBeaconsMonitoringForLocationAsync - Location with URL {locationUrl} added to monitored locations.");

            await _EnsureBeaconsMonitoringOnLocations();

            return true;
        }

        /// <summary>
        /// Returns false when the handler is not started or when no stored URL matches
        /// case-insensitively. Returns true with no rescan when the list is already empty. Returns
        /// true after a rescan when entries were removed.
        /// </summary>
        public async Task<bool> DisableBeaconsMonitoringForLocationAsync(string locationUrl)
        {
            if (!_started)
            {
                _logger.Warn($"DisableBeaconsMonitoringForLocationAsync {locationUrl}. " +
                    $"BeaconsMonitoring not started. Beacons monitoring will not work.");

                return false;
            }

            var currentArray = _appSettings.BeaconsMonitoringEnabledLocations;

            if (currentArray == null || currentArray.Length == 0)
            {
                return true;
            }

            var currentCount = currentArray.Length;

            // Removes every case-insensitive match, and the length comparison then shows whether
            // anything matched. Example: ["A","b"] minus "a" leaves ["b"], so the length goes from
            // 2 to 1 and settings are saved.
            currentArray = currentArray.RemoveWhere(i => string.Equals(i, locationUrl, StringComparison.OrdinalIgnoreCase)).ToArray();

            if (currentCount == currentArray.Length)
            {
                return false;
            }

            _appSettings.BeaconsMonitoringEnabledLocations = currentArray;

            _logger.Info($"DisableBeaconsMonitoringForLocationAsync - Location with URL {locationUrl} removed from monitored locations.");

            await _EnsureBeaconsMonitoringOnLocations();

            return true;
        }

        /// <summary>
        /// Runs as async void from MessagingCenter, so errors are caught and logged here instead of
        /// escaping. Only removed locations are handled: each is disabled in turn, and each
        /// successful disable rebuilds the scan. Added locations are not enabled automatically.
        /// </summary>
        private async void _OnLocationsChanged(CYDAVIAMessages.CYDAVIALocationsChanged locationsChanged)
        {
            try
            {
                if (locationsChanged.RemovedLocations != null && locationsChanged.RemovedLocations.Length > 0)
                {
                    foreach( var item in locationsChanged.RemovedLocations )
                    {
                        await DisableBeaconsMonitoringForLocationAsync(item.Url);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"An error occurred during {nameof(_OnLocationsChanged)}.", ex);
            }
        }

        /// <summary>
        /// Rebuilds the scan from settings. It stops the existing scan first, but only when
        /// permission allows. It then leaves the scan stopped when ContinuousRunning is set, when
        /// there are no locations, or when no location is enabled. Enabled URLs with no matching
        /// location are skipped with a warning. Example: two enabled known locations give two
        /// filters, plus the outdoor one, for three in total.
        /// </summary>
        private async Task _EnsureBeaconsMonitoringOnLocations()
        {
            await _CheckPermissionsAndStopScan();

            if (_appSettings.ContinuousRunning)
            {
                return;
            }

            var locations = _appSettings.Locations;

            if (locations == null || locations.Length == 0)
            {
                return;
            }

            var monitoredLocationUrls = _appSettings.BeaconsMonitoringEnabledLocations;

            if (monitoredLocationUrls == null || monitoredLocationUrls.Length == 0)
            {
                return;
            }

            List<ScanFilter> filters = new List<ScanFilter>();

            foreach (var monitoredLocationUrl in monitoredLocationUrls)
            {
                var location = locations.FirstOrDefault(l =>
                    string.Equals(l.Url, monitoredLocationUrl, StringComparison.OrdinalIgnoreCase));

                if (location == null)
                {
                    _logger.Warn($"{nameof(_EnsureBeaconsMonitoringOnLocations)} - " +
                        $"Monitored location {monitoredLocationUrl} not found.");

                    continue;
                }

                _logger.Info($"{nameof(_EnsureBeaconsMonitoringOnLocations)} - " +
                    $"Start monitoring on {location.Name} with {location.Url}.");

                filters.Add(_getScanFilter(location.Uid));
            }

            if (filters.Count > 0)
            {
                _logger.Info($"{nameof(_EnsureBeaconsMonitoringOnLocations)} - " +
                    $"Start monitoring on outdoor region.");

                // Added only when at least one real location matched, so the outdoor region alone
                // never starts a scan.
                filters.Add(_getScanFilter(Guid.Parse("90c41fdb-abd9-4b66-972a-3cf719983a16")));

                await _EnsurePermissionsAndStartScan(filters);
            }
         }

        /// <summary>
        /// The battery-optimization answer is only logged. Only a denied Bluetooth permission, or
        /// Bluetooth left off below Android 12, prevents the scan. Returns whether the scan was
        /// requested.
        /// </summary>
        private async Task<bool> _EnsurePermissionsAndStartScan(IList<ScanFilter> filters)
        {
            await _EnsureIgnoreBatteryOptimizationsAsync();

            var bluetoothPermissionsGranted = await _EnsureBluetoothPermissionsAsync();
            if (!bluetoothPermissionsGranted)
            {
                return false;
            }

            _startScan(filters);

            return true;
        }

        /// <summary>
        /// Uses only non-prompting checks, so rebuilding the scan never asks the user anything just
        /// to stop it. Without permission the stop is skipped and false is returned.
        /// </summary>
        private async Task<bool> _CheckPermissionsAndStopScan()
        {
            var bluetoothPermissionsGranted = await _CheckBluetoothPermissionsAsync();
            if (!bluetoothPermissionsGranted)
            {
                return false;
            }

            _stopScan();

            return true;
        }

        /// <summary>
        /// Asks the user to exempt the app from battery optimizations only when it is not yet
        /// exempt, and the caller carries on whatever the answer.
        /// </summary>
        private async Task _EnsureIgnoreBatteryOptimizationsAsync()
        {
            var packageName = _context.PackageName;

            var powerManager = (PowerManager)_context.GetSystemService(Context.PowerService);

            if (powerManager.IsIgnoringBatteryOptimizations(packageName))
            {
                _logger.Info("Battery optimizations are ignored for this app.");
            }
            else
            {
                _logger.Warn("Battery optimizations are not ignored for this app. Ask the user to ignore them!!!");
                    
                var consent = await CYDAVIAPermissionsRequestService.BatteryOptimizationsRequestIgnore();
                if (consent)
                {
                    _logger.Info("The user has decided to ignore battery optimizations for this app.");
                }
                else
                {
                    _logger.Warn("The user has decided to enable battery optimizations for this app! Beacons monitoring will not work properly.");
                }
            }
        }

        /// <summary>
        /// Below Android 12 (S), Bluetooth must be on first, and the user is asked to turn it on.
        /// On every version the CYDAVIABluetoothPermissions request then runs on the main thread,
        /// as Xamarin.Essentials permission requests require. Its status is copied out of the
        /// lambda into the local.
        /// </summary>
        private async Task<bool> _EnsureBluetoothPermissionsAsync()
        {
            // For Android 11 and lower. App can't ask for this permissions programmatically.
            if (Build.VERSION.SdkInt < BuildVersionCodes.S)
            {
                var bluetoothIsOn = await _EnsureBluetoothIsOnAsync();
                if (!bluetoothIsOn)
                {
                    _logger.Warn("Bluetooth is not ON! BeaconsMonitoring will not work.");

                    return false;
                }
            }

            // Starts as Unknown, so a request that never assigns it reads as not granted.
            PermissionStatus status = PermissionStatus.Unknown;

            await Device.InvokeOnMainThreadAsync(async () =>
            {
                _logger.Trace($"Request runtime BluetoothScan permissions started.");

                status = await Permissions.RequestAsync<CYDAVIABluetoothPermissions>();

                if (status == PermissionStatus.Granted)
                {
                    _logger.Info($"Request runtime BluetoothScan permissions are granted.");
                }
                else
                {
                    _logger.Warn($"Request runtime BluetoothScan permissions not granted {status}! BeaconsMonitoring will not work.");
                }

                return;
            });

            return status == PermissionStatus.Granted;
        }

        /// <summary>
        /// Non-prompting counterpart of _EnsureBluetoothPermissionsAsync. Below Android 12 it only
        /// checks whether Bluetooth is on; from Android 12 on it only checks the stored permission
        /// status.
        /// </summary>
        private async Task<bool> _CheckBluetoothPermissionsAsync()
        {
            // For Android 11 and lower. App can't ask for this permissions programmatically.
            if (Build.VERSION.SdkInt < BuildVersionCodes.S)
            {
                return _CheckBluetoothIsOn();
            }

            var status = await Permissions.CheckStatusAsync<CYDAVIABluetoothPermissions>();
            return status == PermissionStatus.Granted;
        }

        /// <summary>
        /// Returns true at once when Bluetooth is already on and false when there is no adapter.
        /// Otherwise it asks the user through CYDAVIAPermissionsRequestService and returns the
        /// answer.
        /// </summary>
        private async Task<bool> _EnsureBluetoothIsOnAsync()
        {
            var bluetoothAdapter = _GetBluetoothAdapter();

            if (bluetoothAdapter == null)
            {
                return false;
            }

            if (bluetoothAdapter.IsEnabled)
            {
                return true;
            }

            _logger.Warn("Bluetooth adapter is not enabled on this device. Request to enable.");

            var consent = await CYDAVIAPermissionsRequestService.BluetoothRequestEnable();
            if (consent)
            {
                _logger.Info("The user has decided to enable bluetooth.");

                return true;
            }

            _logger.Warn("The user has decided to disable bluetooth! Beacons monitoring will not work.");

            return false;
        }

        private bool _CheckBluetoothIsOn()
        {
            var bluetoothAdapter = _GetBluetoothAdapter();

            if (bluetoothAdapter == null)
            {
                return false;
            }

            return bluetoothAdapter.IsEnabled;
        }

        /// <summary>
        /// Looked up from the system service on every call rather than cached. The manager's
        /// adapter is null on devices without Bluetooth.
        /// </summary>
        private BluetoothAdapter _GetBluetoothAdapter()
        {
            var bluetoothManager = (BluetoothManager)_context.GetSystemService(Context.BluetoothService);
            return bluetoothManager.Adapter;
        }

        /// <summary>
        /// Request code 0 and the same receiver intent make every call produce an equal
        /// PendingIntent, which StopScan needs in order to match the running scan. Mutable lets the
        /// system attach the scan results as extras.
        /// </summary>
        private PendingIntent _getPendingIntent()
        {
            var intent = new Intent(_context, typeof(CYDAVIABeaconsMonitoringReceiver));

            return PendingIntent.GetBroadcast(
                _context, 0, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable);
        }

        /// <summary>
        /// Builds a manufacturer-data filter under manufacturer ID 76 with a 23-byte pattern. The
        /// mask marks only bytes 2 to 17, the beacon UUID, as significant. The first two bytes and
        /// the trailing five, where the receiver reads major and minor, may hold anything.
        /// </summary>
        private ScanFilter _getScanFilter(Guid beaconUUID)
        {
            var mfgData = new byte[23];

            var mask = new byte[] {
                0,0,
                0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,
                0,0,0,0,0
            };

            // A Guid's string form is 8-4-4-4-12 hex digits, so dropping the hyphens leaves 32
            // digits, or 16 bytes in written order. Example: 12345678-... yields
            // 0x12,0x34,0x56,0x78,... copied into mfgData[2..17].
            System.Array.Copy(_FromStringInvariantHEXADisplay(Convert.ToString(beaconUUID).Replace("-", "")), 0, mfgData, 2, 16);

            var builder = new ScanFilter.Builder();
            builder.SetManufacturerData(76, mfgData, mask);

            return builder.Build();
        }

        /// <summary>
        /// Parses each pair of hex digits into one byte: "0aFF" gives {0x0A, 0xFF}. Null returns
        /// null, an odd length throws ArgumentException, and a non-hex pair makes Convert.ToByte
        /// throw.
        /// </summary>
        private static byte[] _FromStringInvariantHEXADisplay(string value)
        {
            if (value == null) return null;
            if (value.Length%2>0) throw new ArgumentException(value);

            byte[] buffer = new byte[value.Length/2];
            for (int i=0;i<=buffer.Length-1;i++)
                buffer[i] = Convert.ToByte(value.Substring(i*2, 2).ToLower(), 16);

            return buffer;
        }

        /// <summary>
        /// Scans in low-latency mode and batches results with a 1000 ms report delay. The results
        /// go to the receiver through the PendingIntent, not to a callback. Without an adapter it
        /// returns quietly, and exceptions are logged, not rethrown.
        /// </summary>
        private void _startScan(IList<ScanFilter> filters)
        {
            try
            {
                var bluetoothAdapter = _GetBluetoothAdapter();
                if (bluetoothAdapter == null)
                {
                    return;
                }

                var scanSettingsBuilder = new ScanSettings.Builder();
                var settings = scanSettingsBuilder
                    .SetReportDelay(1000)
                    .SetScanMode(ScanMode.LowLatency)
                    .Build();

                var pendingIntent = _getPendingIntent();

                // The platform's int status code is only logged.
                var result = bluetoothAdapter.BluetoothLeScanner.StartScan(filters, settings, pendingIntent);

                _logger.Info($"Beacons scan started: filters {filters.Count}, result {result}.");
            }
            catch (Exception e)
            {
                _logger.Error($"Beacons scan failed: filters {filters.Count}.", e);
            }
        }

        /// <summary>
        /// Stops the scan tied to the equal PendingIntent from _getPendingIntent. Any exception is
        /// logged as a warning and ignored.
        /// </summary>
        private void _stopScan()
        {
            try
            {
                var bluetoothAdapter = _GetBluetoothAdapter();

                if (bluetoothAdapter == null)
                {
                    return;
                }

                var pendingIntent = _getPendingIntent();

                bluetoothAdapter.BluetoothLeScanner.StopScan(pendingIntent);

                _logger.Info("Beacons scan stopped.");
            }
            catch(Exception ex)
            {
                _logger.Warn("An error occurred during _stopScan. This error can be ignored.", ex);
            }
        }
    }
}
