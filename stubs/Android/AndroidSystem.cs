// Stand-in for the Android operating system: one small in-process "device" that the host and the
// tests drive. It keeps the process, the main thread, activities, broadcasts, alarms, jobs, work,
// preferences, notifications, Bluetooth, NFC and the simulated user's answers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.Runtime;
using AndroidX.Work;

namespace Android
{
    public static class AndroidSystem
    {
        public static Assembly AppAssembly { get; private set; }
        public static string DataDir { get; private set; }
        public static string PackageName { get; private set; }
        public static string VersionName { get; set; }
        public static HashSet<string> DeclaredPermissions { get; } = new HashSet<string>();
        public static Application App { get; private set; }
        public static List<Activity> Activities { get; } = new List<Activity>();
        public static Dictionary<int, JobInfo> Jobs { get; } = new Dictionary<int, JobInfo>();
        public static List<(string Name, OneTimeWorkRequest Request)> Work { get; } = new List<(string, OneTimeWorkRequest)>();
        public static List<(long At, PendingIntent Intent)> Alarms { get; } = new List<(long, PendingIntent)>();
        public static Dictionary<string, bool> Answers { get; } = new Dictionary<string, bool>();
        public static HashSet<string> Granted { get; } = new HashSet<string>();
        public static bool BatteryExempt, BluetoothPresent, BluetoothEnabled, NfcPresent, NfcEnabled;
        public static string WifiSsid;
        public static List<string> Output { get; } = new List<string>();
        public static bool Echo = true;
        public static event Action ProcessStarted;

        static BlockingCollection<Action> _queue;
        static Thread _main;
        static int _busy, _inFlight;
        static int? _exitCode;
        static TextWriter _stdout;

        /// <summary>A fresh device: no process, no data, every question answered yes.</summary>
        public static void Reset(Assembly appAssembly, string dataDir)
        {
            if (_main == null)
            {
                _stdout = Console.Out;
                Console.SetOut(new _TeeWriter());
                _queue = new BlockingCollection<Action>();
                _main = new Thread(_Loop) { IsBackground = true, Name = "main" };
                _main.Start();
            }
            WaitIdle();
            if (App != null) _EndProcess();
            AppAssembly = appAssembly;
            DataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            using (var s = appAssembly.GetManifestResourceStream("AndroidManifest.xml"))
            {
                var manifest = System.Xml.Linq.XDocument.Load(s).Root;
                System.Xml.Linq.XNamespace android = "http://schemas.android.com/apk/res/android";
                PackageName = (string)manifest.Attribute("package");
                VersionName = (string)manifest.Attribute(android + "versionName");
                DeclaredPermissions.Clear();
                foreach (var p in manifest.Elements("uses-permission")) DeclaredPermissions.Add((string)p.Attribute(android + "name"));
            }
            Jobs.Clear(); Work.Clear(); Alarms.Clear(); Answers.Clear(); Granted.Clear(); Output.Clear();
            Bluetooth.LE.BluetoothLeScanner.Scans.Clear();
            Nfc.NfcAdapter.Tags.Clear();
            NotificationManager.Reset();
            OS.Build.VERSION.SdkInt = OS.BuildVersionCodes.Tiramisu;
            BatteryExempt = false; BluetoothPresent = BluetoothEnabled = NfcPresent = NfcEnabled = true;
            WifiSsid = null;
        }

        public static void Print(string line)
        {
            lock (Output) Output.Add(line);
            if (Echo) lock (_stdout) _stdout.WriteLine(line);
        }

        #region main thread
        public static bool IsMainThread => Thread.CurrentThread == _main;

        public static void Post(Action action)
        {
            Interlocked.Increment(ref _busy);
            _queue.Add(action);
        }

        static void _Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new _MainContext());
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { _Uncaught(e); }
                finally
                {
                    if (_exitCode != null) { Print($"[system] process ended with code {_exitCode}"); _exitCode = null; _EndProcess(); }
                    Interlocked.Decrement(ref _busy);
                }
            }
        }

        /// <summary>As on Android, an exception that escapes the main thread goes to the raiser first.</summary>
        static void _Uncaught(Exception e)
        {
            var args = new RaiseThrowableEventArgs(e);
            AndroidEnvironment.RaiseUnhandled(args);
            if (!args.Handled && _exitCode == null) { Print($"[system] FATAL EXCEPTION: {e}"); _exitCode = 1; }
        }

        class _MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => AndroidSystem.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) { if (IsMainThread) d(state); else Post(d, state); }
        }

        /// <summary>Work that runs off the main thread (jobs, workers, server calls) is counted here.</summary>
        public static void BeginWork() => Interlocked.Increment(ref _inFlight);
        public static void EndWork() => Interlocked.Decrement(ref _inFlight);

        /// <summary>Returns once nothing has run or printed for a short while.</summary>
        public static void WaitIdle(int quietMs = 150, int timeoutMs = 15000)
        {
            var start = DateTime.UtcNow;
            var quiet = DateTime.UtcNow;
            int lines = -1;
            while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
            {
                Thread.Sleep(20);
                int l; lock (Output) l = Output.Count;
                if (_busy > 0 || _inFlight > 0 || ThreadPool.PendingWorkItemCount > 0 || l != lines)
                { quiet = DateTime.UtcNow; lines = l; }
                else if ((DateTime.UtcNow - quiet).TotalMilliseconds >= quietMs) return;
            }
        }

        /// <summary>Runs on the main thread and waits until the device is idle again.</summary>
        public static void Run(Action action) { Post(action); WaitIdle(); }
        #endregion

        #region process
        public static void StartProcess()
        {
            if (App != null) return;
            var type = AppAssembly.GetTypes().First(t => t.IsDefined(typeof(ApplicationAttribute)) && typeof(Application).IsAssignableFrom(t));
            App = (Application)Activator.CreateInstance(type, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            Application.Context = App;
            Print($"[system] process {PackageName} started");
            App.OnCreate();
            ProcessStarted?.Invoke();
        }

        public static void Exit(int code) => _exitCode = code;

        /// <summary>What a process holds in memory dies with it; jobs, work, alarms and files stay.</summary>
        static void _EndProcess()
        {
            foreach (var a in Activities.ToArray()) a.IsFinishing = true;
            Activities.Clear();
            App = null;
            Application.Context = null;
            AndroidEnvironment.Clear();
            Plugin.CurrentActivity.CrossCurrentActivity.Current = new Plugin.CurrentActivity.CurrentActivityImplementation();
            Plugin.PushNotification.CrossPushNotification.Current = new Plugin.PushNotification.PushNotificationImplementation();
            Nfc.NfcAdapter.Dispatch = default;
            typeof(Xamarin.Forms.MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        /// <summary>The device restarts: the process, alarms, scans and unpersisted jobs are gone, then BOOT_COMPLETED is sent.</summary>
        public static void Boot()
        {
            if (App != null) { Print("[system] device shutting down"); _EndProcess(); }
            // All jobs are cleared here, including ones a real JobScheduler would keep across a
            // reboot because they were scheduled as persisted.
            Jobs.Clear(); Alarms.Clear(); Bluetooth.LE.BluetoothLeScanner.Scans.Clear();
            Print("[system] device booted");
            SendBroadcast(new Intent(Intent.ActionBootCompleted));
        }

        public static void LowMemory() { if (App != null) App.OnLowMemory(); }
        #endregion

        #region activities
        public static Activity Top => Activities.LastOrDefault();

        public static void StartActivity(Intent intent) => Post(() => _Launch(intent));

        static void _Launch(Intent intent)
        {
            if (intent.Component == null) { Print($"[system] opens system activity {intent.Action}"); return; }
            StartProcess();
            var type = intent.Component;
            var attribute = type.GetCustomAttribute<ActivityAttribute>();
            var flags = intent.Flags;
            if (flags.HasFlag(ActivityFlags.ClearTask) && flags.HasFlag(ActivityFlags.NewTask))
                foreach (var a in Activities.ToArray()) _Destroy(a);
            var existing = Activities.LastOrDefault(a => a.GetType() == type);
            bool singleTop = flags.HasFlag(ActivityFlags.SingleTop) || attribute?.LaunchMode == Content.PM.LaunchMode.SingleTop;
            // A ClearTop launch reuses the existing instance only when single-top applies; without
            // it a new instance is added on top and nothing above is cleared, whereas Android
            // finishes the activities above and recreates the existing one.
            if (existing != null && (flags.HasFlag(ActivityFlags.ClearTop) || existing == Top) && singleTop)
            {
                foreach (var a in Activities.SkipWhile(a => a != existing).Skip(1).ToArray()) _Destroy(a);
                Print($"[system] {type.Name} brought to front");
                existing.OnNewIntent(intent);
                _Resume(existing);
                return;
            }
            // The old top is paused and stopped before the new activity is created; Android pauses
            // it first but stops it only after the new one has resumed.
            if (Top != null) _Stop(Top);
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            Activities.Add(activity);
            Print($"[system] {type.Name} created");
            activity.OnCreate(null);
            App?.Created(activity);
            if (activity.IsFinishing) { _Destroy(activity); return; }
            _Resume(activity);
        }

        static void _Resume(Activity a)
        {
            if (a.Resumed) return;
            if (a.Stopped) { a.Stopped = false; a.OnStart(); }
            a.OnResume();
            a.Resumed = true;
            App?.Resumed(a);
        }

        static void _Stop(Activity a)
        {
            if (a.Resumed) { a.OnPause(); a.Resumed = false; }
            if (!a.Stopped) { a.Stopped = true; a.OnStop(); }
        }

        static void _Destroy(Activity a)
        {
            _Stop(a);
            a.IsFinishing = true;
            a.OnDestroy();
            Activities.Remove(a);
            App?.Destroyed(a);
            Print($"[system] {a.GetType().Name} destroyed");
        }

        public static void Finish(Activity a)
        {
            a.IsFinishing = true;
            if (a.Resumed || a.Stopped) Post(() => { if (Activities.Contains(a)) _Destroy(a); });
        }

        /// <summary>The user presses Home: the top activity pauses and stops.</summary>
        public static void Home() { if (Top == null) Print("[system] no activity"); else { _Stop(Top); Print($"[system] {Top.GetType().Name} in background"); } }

        /// <summary>The user returns to the app from the recents screen.</summary>
        public static void ResumeTop() { if (Top == null) Print("[system] no activity to resume"); else _Resume(Top); }

        /// <summary>System dialogs answer from the simulated user; the result reaches the caller on the main thread.</summary>
        public static void StartActivityForResult(Activity from, Intent intent, int requestCode)
        {
            var key = intent.Action == Provider.Settings.ActionRequestIgnoreBatteryOptimizations ? "battery" : intent.Action == Bluetooth.BluetoothAdapter.ActionRequestEnable ? "bluetooth" : intent.Action;
            Post(() =>
            {
                var yes = Ask(key);
                if (yes && key == "battery") BatteryExempt = true;
                if (yes && key == "bluetooth") BluetoothEnabled = true;
                from.OnActivityResult(requestCode, yes ? Result.Ok : Result.Canceled, null);
            });
        }

        public static bool Ask(string question)
        {
            var yes = !Answers.TryGetValue(question.Replace("android.permission.", ""), out var a) || a;
            Print($"[user] {question}? {(yes ? "yes" : "no")}");
            return yes;
        }
        #endregion

        #region broadcasts, services and alarms
        public static void SendBroadcast(Intent intent) => Post(() =>
        {
            StartProcess();
            var receivers = intent.Component != null ? new[] { intent.Component } :
                AppAssembly.GetTypes().Where(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
            foreach (var type in receivers)
            {
                Print($"[system] broadcast {intent.Action ?? "(explicit)"} to {type.Name}");
                ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(App, intent);
            }
        });

        public static HashSet<Type> RunningServices { get; } = new HashSet<Type>();

        /// <summary>
        /// Only the service type is recorded: no Service instance is created and no lifecycle
        /// callback runs, unlike Android, which creates the service and calls its start command,
        /// and expects startForeground soon after a foreground start.
        /// </summary>
        public static void StartService(Intent intent, bool foreground)
        {
            var extras = string.Join(", ", intent.Extras.Select(e => $"{e.Key}={e.Value}"));
            Print($"[system] {(foreground ? "startForegroundService" : "startService")} {intent.Component.Name} action={intent.Action} extras={{{extras}}}");
            RunningServices.Add(intent.Component);
        }

        public static bool StopService(Intent intent)
        {
            var stopped = RunningServices.Remove(intent.Component);
            Print($"[system] stopService {intent.Component.Name}: {(stopped ? "stopped" : "was not running")}");
            return stopped;
        }

        /// <summary>Fires the alarms that are set, each once its time has come.</summary>
        public static void FireAlarms()
        {
            foreach (var alarm in Alarms.OrderBy(a => a.At).ToArray())
            {
                var wait = alarm.At - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The wait is capped at five seconds, so an alarm set further ahead fires early,
                // unlike AlarmManager, which does not deliver an alarm before its trigger time.
                if (wait > 0) Thread.Sleep((int)Math.Min(wait, 5000));
                Alarms.Remove(alarm);
                Print("[system] alarm fires");
                alarm.Intent.Send(null);
                WaitIdle();
            }
        }
        #endregion

        #region jobs and work
        /// <summary>Runs each pending job once; a one-shot job leaves the list as it starts.</summary>
        public static void RunJobs()
        {
            // Every job runs at once whatever its constraints or period, unlike JobScheduler,
            // which waits for them.
            foreach (var job in Jobs.Values.ToArray())
            {
                if (!job.IsPeriodic) Jobs.Remove(job.Id);
                Run(() =>
                {
                    StartProcess();
                    Print($"[system] job {job.Id} starts {job.Service.Name}");
                    var service = (JobService)Activator.CreateInstance(job.Service);
                    BeginWork();
                    if (!service.OnStartJob(new JobParameters(job.Id))) service.JobFinished(new JobParameters(job.Id), false);
                });
            }
        }

        /// <summary>
        /// A retry request is only printed; the job is not put back in Jobs, whereas Android
        /// reschedules it with backoff.
        /// </summary>
        public static void JobFinished(JobParameters p, bool reschedule)
        {
            Print($"[system] job {p.JobId} finished{(reschedule ? ", retry asked" : "")}");
            EndWork();
        }

        /// <summary>Runs the queued work, each on a worker thread, and prints its result.</summary>
        public static void RunWork()
        {
            // Queued work runs regardless of the constraints on its request, such as a required
            // network, which WorkManager would wait for.
            while (Work.Count > 0)
            {
                var (name, request) = Work[0];
                Work.RemoveAt(0);
                Run(StartProcess);
                var worker = (Worker)Activator.CreateInstance(request.WorkerType, App, new WorkerParameters(request.InputData));
                Print($"[system] work {name} starts {request.WorkerType.Name}");
                var thread = new Thread(() => Print($"[system] work {name}: {worker.DoWork()}"));
                thread.Start();
                thread.Join();
                WaitIdle();
            }
        }
        #endregion

        #region preferences
        public static Dictionary<string, string> LoadPrefs(string name)
        {
            // Preferences are stored as a JSON map of strings, unlike Android's XML files, so only
            // string values survive a save and load.
            var path = Path.Combine(DataDir, "shared_prefs", name + ".json");
            return File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        public static void SavePrefs(string name, Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.Combine(DataDir, "shared_prefs"));
            File.WriteAllText(Path.Combine(DataDir, "shared_prefs", name + ".json"), System.Text.Json.JsonSerializer.Serialize(values));
        }
        #endregion

        class _TeeWriter : TextWriter
        {
            readonly StringBuilder _line = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value)
            {
                lock (_line)
                {
                    if (value == '\n') { Print(_line.ToString()); _line.Clear(); }
                    else if (value != '\r') _line.Append(value);
                }
            }
        }
    }
}
