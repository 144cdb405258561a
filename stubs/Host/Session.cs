// The host: plays Android's part, the user and the shared UI's calls. It reads one command a line
// and, after each, waits until the device is idle, so what is printed comes in a stable order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Nfc;
using DORMEVEX.Droid;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.CurrentActivity;
using Plugin.PushNotification;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DORMEVEX.Host
{
    public class Session
    {
        public LocationServer Server { get; private set; }
        public List<string> Output => AndroidSystem.Output;

        static Session()
        {
            // The app's messages that the shared UI would listen to.
            AndroidSystem.ProcessStarted += () =>
            {
                foreach (var message in new[] { "NfcVerifyOperationCompleted", "NfcWriteOperationCompleted" })
                    MessagingCenter.Subscribe<CYDAVIANfcHandler, CYDAVIANfcTag>(typeof(Session), message, (handler, tag) => AndroidSystem.Print($"[ui] {message}: {JsonConvert.SerializeObject(tag)}"));
                MessagingCenter.Subscribe<CYDAVIAMessages.CYDAVIALocationsChanged>(typeof(Session), "LocationsChanged",
                    m => AndroidSystem.Print($"[ui] LocationsChanged: removed {string.Join(", ", m.RemovedLocations.Select(l => l.Url))}"));
            };
        }

        public Session(string dataDir = null)
        {
            AndroidSystem.Reset(typeof(MainApplication).Assembly, dataDir ?? Path.Combine(Path.GetTempPath(), "dormevex-device-" + Guid.NewGuid().ToString("N")));
        }

        public static void Main(string[] args)
        {
            var session = new Session();
            var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            try
            {
                for (var line = input.ReadLine(); line != null; line = input.ReadLine())
                    session.Run(line);
            }
            finally
            {
                session.Server?.Stop();
            }
        }

        /// <summary>Runs one command and waits until the device is idle.</summary>
        public void Run(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            AndroidSystem.Print($"> {line.Trim()}");
            try
            {
                _Command(words[0], words.Skip(1).ToArray());
            }
            catch (Exception ex)
            {
                AndroidSystem.Print($"[host] {words[0]}: {ex.GetType().Name}: {ex.Message}");
            }
            AndroidSystem.WaitIdle();
        }

        void _Command(string command, string[] a)
        {
            var settings = new CYDAVIAAppSettings();
            switch (command)
            {
                case "launch":
                    var launcher = AndroidSystem.AppAssembly.GetTypes().First(t => t.GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().Any(x => x.MainLauncher));
                    AndroidSystem.Run(() => { if (AndroidSystem.Top != null) AndroidSystem.ResumeTop(); else AndroidSystem.StartActivity(new Intent(null, launcher) { Flags = ActivityFlags.NewTask }); });
                    break;
                case "boot": AndroidSystem.Run(AndroidSystem.Boot); break;
                case "home": AndroidSystem.Run(AndroidSystem.Home); break;
                case "resume": AndroidSystem.Run(AndroidSystem.ResumeTop); break;
                case "crash": AndroidSystem.Post(() => throw new InvalidOperationException(a.Length > 0 ? string.Join(" ", a) : "Simulated crash")); break;
                case "lowmemory": AndroidSystem.Run(AndroidSystem.LowMemory); break;
                case "alarms": AndroidSystem.FireAlarms(); break;
                case "jobs": AndroidSystem.RunJobs(); break;
                case "work": AndroidSystem.RunWork(); break;
                case "beacons":
                    var results = a.Select(b => b.Split(':')).Select(p => new ScanResult(new ScanRecord(BluetoothLeScanner.IBeaconAdvertisement(Guid.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]))), int.Parse(p[3]))).ToList();
                    AndroidSystem.Run(() => BluetoothLeScanner.Deliver(results));
                    break;
                case "tag":
                    if (!NfcAdapter.Tags.TryGetValue(a[0], out var tag) || a.Length > 1)
                    {
                        var uid = a.Skip(1).FirstOrDefault(w => Guid.TryParse(w, out _));
                        var ndef = uid == null ? null : new NdefMessage(new[] { CYDAVIANfcNdef.ToCydaviaNfcRecord(new CYDAVIANfcTag { LocationUID = Guid.Parse(uid) }) }).ToByteArray();
                        var size = a.FirstOrDefault(w => w.StartsWith("size="));
                        NfcAdapter.Tags[a[0]] = tag = new Tag(Convert.FromHexString(a[0]), ndef, size == null ? 137 : int.Parse(size.Substring(5)), a.Contains("readonly"), !a.Contains("blank"));
                    }
                    AndroidSystem.Run(() => NfcAdapter.Discover(tag));
                    break;
                case "push":
                    var parameters = a.Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => (object)p[1]);
                    AndroidSystem.Run(() => { AndroidSystem.StartProcess(); CrossPushNotification.Current.Deliver(parameters); });
                    break;
                case "sdk": global::Android.OS.Build.VERSION.SdkInt = (global::Android.OS.BuildVersionCodes)int.Parse(a[0]); break;
                case "version": AndroidSystem.VersionName = a[0]; break;
                case "wifi": AndroidSystem.WifiSsid = a[0] == "none" ? null : a[0]; break;
                case "bluetooth": AndroidSystem.BluetoothPresent = a[0] != "none"; AndroidSystem.BluetoothEnabled = a[0] == "on"; break;
                case "nfc": AndroidSystem.NfcPresent = a[0] != "none"; AndroidSystem.NfcEnabled = a[0] == "on"; break;
                case "answer": AndroidSystem.Answers[a[0]] = a[1] == "yes"; break;
                case "server":
                    if (a[0] == "add") Server.Locations[a[1]] = new LocationServer.Location { Token = a[2], NfcDevices = new HashSet<string>(a.Skip(3).SelectMany(n => n.Split(',')), StringComparer.OrdinalIgnoreCase) };
                    else if (a[0] == "inactive") Server.Locations[a[1]].Active = false;
                    else { Server?.Stop(); Server = new LocationServer(int.Parse(a[0])); AndroidSystem.Print($"[server] listening on {Server.BaseUrl}"); }
                    break;
                case "prefs":
                    var values = AndroidSystem.LoadPrefs(a[0]);
                    values[a[1]] = a.Length > 2 ? a[2] : null;
                    AndroidSystem.SavePrefs(a[0], values);
                    break;
                case "set": settings.ContinuousRunning = bool.Parse(a[1]); break;
                case "location":
                    settings.Locations = (settings.Locations ?? new CYDAVIALocation[0]).Append(new CYDAVIALocation { Uid = Guid.Parse(a[0]), Url = a[1], Name = string.Join(" ", a.Skip(2)) });
                    break;
                case "token":
                    var tokens = settings.GetTokensAsync().Result.Append(new CYDAVIALocationToken { Url = a[0], Token = a[1] });
                    SecureStorage.SetAsync(CYDAVIAAppSettings.TokensKey, JsonConvert.SerializeObject(tokens)).Wait();
                    break;
                case "config":
                    var pair = a[0].Split('=', 2);
                    JsonConvert.PopulateObject(new JObject { [pair[0]] = JToken.Parse(pair[1]) }.ToString(), Resolver.Resolve<IVIKIAppConfiguration>());
                    break;
                case "call":
                    var call = _Calls[a[0]];
                    AndroidSystem.Post(() => _Report(a[0], () => call(a.Skip(1).ToArray())));
                    break;
                default: throw new ArgumentException("unknown command");
            }
        }

        static void _Report(string name, Func<object> call)
        {
            try
            {
                var result = call();
                if (result is Task task)
                    task.ContinueWith(t => AndroidSystem.Print(t.IsFaulted ? $"[call] {name} failed: {t.Exception.InnerException.GetType().Name}: {t.Exception.InnerException.Message}"
                        : $"[call] {name} -> {JsonConvert.SerializeObject(t.GetType().GetProperty("Result")?.GetValue(t))}"));
                else
                    AndroidSystem.Print($"[call] {name} -> {JsonConvert.SerializeObject(result)}");
            }
            catch (Exception ex)
            {
                AndroidSystem.Print($"[call] {name} failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        static Context _Context => global::Android.App.Application.Context;
        static IVIKINfcHandler _Nfc => Resolver.Resolve<IVIKINfcHandler>();
        static IVIKIBeaconsMonitoringHandler _Beacons => Resolver.Resolve<IVIKIBeaconsMonitoringHandler>();
        static IVIKIPlatformSpecific _Platform => Resolver.Resolve<IVIKIPlatformSpecific>();

        /// <summary>Each public call of the handlers, platform services, permission requests and job helpers.</summary>
        static readonly Dictionary<string, Func<string[], object>> _Calls = new Dictionary<string, Func<string[], object>>
        {
            ["beacons-start"] = a => ((IVIKIHandler)_Beacons).StartAsync(),
            ["beacons-enable"] = a => _Beacons.EnableBeaconsMonitoringForLocationAsync(a[0]),
            ["beacons-disable"] = a => _Beacons.DisableBeaconsMonitoringForLocationAsync(a[0]),
            ["nfc-info"] = a => _Nfc.NfcInfo,
            ["nfc-status"] = a => _Nfc.OperationStatus.ToString(),
            ["nfc-settings"] = a => { _Nfc.ShowSettings(); return null; },
            ["nfc-read"] = a => { _Nfc.BeginReadOperation(); return null; },
            ["nfc-verify"] = a => { _Nfc.BeginVerifyOperation(); return null; },
            ["nfc-verify-end"] = a => { _Nfc.EndVerifyOperation(); return null; },
            ["nfc-write"] = a => { _Nfc.BeginWriteOperation(new CYDAVIANfcTag { LocationUID = Guid.Parse(a[0]) }); return null; },
            ["nfc-erase"] = a => { _Nfc.BeginWriteOperation(null); return null; },
            ["nfc-write-end"] = a => { _Nfc.EndWriteOperation(); return null; },
            ["debug-notification"] = a => { _Platform.ShowDebugNotification(string.Join(" ", a)); return null; },
            ["long-task"] = a => { _Platform.ExecuteLongRunningTask(Enum.Parse<CYDAVIALongRuningTask>(a[0])); return null; },
            ["wifi-ssid"] = a => _Platform.GetWiFiSSID(),
            ["sound"] = a => { _Platform.PlayNotificationSound(); return null; },
            ["brightness"] = a => { _Platform.SetBrightness(float.Parse(a[0], System.Globalization.CultureInfo.InvariantCulture)); return null; },
            ["battery"] = a => CYDAVIAPermissionsRequestService.BatteryOptimizationsRequestIgnore(),
            ["bluetooth-enable"] = a => CYDAVIAPermissionsRequestService.BluetoothRequestEnable(),
            ["bluetooth-scan"] = a => CYDAVIAPermissionsRequestService.BluetoothRequestScan(),
            ["post-notifications"] = a => CYDAVIAPermissionsRequestService.PostNotifications(),
            ["start-service"] = a =>
            {
                var extras = new global::Android.OS.Bundle();
                foreach (var p in a.Skip(2).Select(p => p.Split('=', 2))) extras.PutString(p[0], p[1]);
                _Context.StartService<CYDAVIAScheduledServicesWatchdogService>(a[0] == "foreground", a.ElementAtOrDefault(1), extras);
                return null;
            },
            ["stop-service"] = a => { _Context.StopService<CYDAVIAScheduledServicesWatchdogService>(); return null; },
            ["continuous-schedule"] = a => CYDAVIAContinuousRunningTaskScheduledService.ScheduleCheckApplicationIsRunningJob(_Context),
            ["continuous-scheduled"] = a => CYDAVIAContinuousRunningTaskScheduledService.IsCheckApplicationIsRunningJobScheduled(_Context),
            ["continuous-cancel"] = a => { CYDAVIAContinuousRunningTaskScheduledService.CancelCheckApplicationIsRunningJob(_Context); return null; },
            ["watchdog-schedule"] = a => CYDAVIAScheduledServicesWatchdogService.ScheduleJob(_Context),
            ["watchdog-cancel"] = a => { CYDAVIAScheduledServicesWatchdogService.CancelJob(_Context); return null; },
            ["check-location-schedule"] = a => CYDAVIAGenericLongRunningTaskScheduledService.ScheduleCheckActiveLocationJob(_Context, a.Contains("now")),
            ["check-location-scheduled"] = a => CYDAVIAGenericLongRunningTaskScheduledService.IsCheckActiveLocationJobScheduled(_Context),
        };
    }
}
