// Stand-in for Mono.Android (the Android API as Xamarin binds it): only the members that the app
// calls, each doing its work through AndroidSystem.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Java.Lang
{
    public class Object { }
    public class Throwable : System.Exception { public Throwable(string message = null) : base(message) { } }
    public class NullPointerException : Throwable { }
    public class IllegalStateException : Throwable { public IllegalStateException(string message) : base(message) { } }

    public class Class : Object
    {
        public Type Type { get; private set; }
        public string Name { get; private set; }
        public static Class FromType(Type type) => new Class { Type = type, Name = type.GetCustomAttributes(typeof(Android.Runtime.RegisterAttribute), false).Cast<Android.Runtime.RegisterAttribute>().FirstOrDefault()?.Name ?? type.FullName };
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public static void Exit(int status) => Android.AndroidSystem.Exit(status);
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Throwable { public IOException(string message) : base(message) { } }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute { public RegisterAttribute(string name) { Name = name; } public string Name { get; } }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(System.Exception exception) { Exception = exception; }
        public System.Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;
        internal static void RaiseUnhandled(RaiseThrowableEventArgs e) => UnhandledExceptionRaiser?.Invoke(null, e);
        internal static void Clear() => UnhandledExceptionRaiser = null;
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static void Debug(string tag, string message) => AndroidSystem.Print($"D/{tag}: {message}");
        public static void Info(string tag, string message) => AndroidSystem.Print($"I/{tag}: {message}");
        public static void Warn(string tag, string message) => AndroidSystem.Print($"W/{tag}: {message}");
        public static void Error(string tag, string message) => AndroidSystem.Print($"E/{tag}: {message}");
    }

    public class AndroidRuntimeException : Java.Lang.Throwable { public AndroidRuntimeException(string message) : base(message) { } }
}

namespace Android.OS
{
    public interface IParcelable { }

    public enum BuildVersionCodes { JellyBean = 16, N = 24, NMr1 = 25, O = 26, P = 28, Q = 29, R = 30, S = 31, Tiramisu = 33 }

    public static class Build
    {
        /// <summary>
        /// Settable, starting at Tiramisu; on Android this value comes from the device and is
        /// read-only.
        /// </summary>
        public static class VERSION { public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Tiramisu; }
    }

    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public void PutString(string key, string value) => Values[key] = value;
    }

    public class PowerManager : Java.Lang.Object
    {
        /// <summary>
        /// Ignores packageName and returns one global flag; Android answers for the package it is
        /// given.
        /// </summary>
        public bool IsIgnoringBatteryOptimizations(string packageName) => AndroidSystem.BatteryExempt;
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        string _value;
        public static Uri Parse(string value) => new Uri { _value = value };
        public override string ToString() => _value;
    }
}

namespace Android.Net.Wifi
{
    public class WifiInfo : Java.Lang.Object { public string SSID => AndroidSystem.WifiSsid == null ? "<unknown ssid>" : $"\"{AndroidSystem.WifiSsid}\""; }
    public class WifiManager : Java.Lang.Object { public WifiInfo ConnectionInfo => new WifiInfo(); }
}

namespace Android.Provider
{
    public static class Settings { public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS"; }
}

namespace Android.Media
{
    public enum RingtoneType { Notification = 2 }

    public class Ringtone : Java.Lang.Object
    {
        internal Net.Uri Uri;
        public void Play() => AndroidSystem.Print($"[system] ringtone plays {Uri}");
    }

    public static class RingtoneManager
    {
        public static Net.Uri GetDefaultUri(RingtoneType type) => Net.Uri.Parse("content://settings/system/notification_sound");
        public static Ringtone GetRingtone(Context context, Net.Uri uri) => new Ringtone { Uri = uri };
    }
}

namespace Android.Views
{
    public class WindowManagerLayoutParams : Java.Lang.Object
    {
        public float ScreenBrightness { get; set; } = -1;
        /// <summary>
        /// Copies only ScreenBrightness and always returns 0; Android copies every set field and
        /// returns a mask of what changed.
        /// </summary>
        public int CopyFrom(WindowManagerLayoutParams other) { ScreenBrightness = other.ScreenBrightness; return 0; }
    }

    public class Window : Java.Lang.Object
    {
        WindowManagerLayoutParams _attributes = new WindowManagerLayoutParams();
        public WindowManagerLayoutParams Attributes
        {
            get => _attributes;
            set
            {
                if (!AndroidSystem.IsMainThread) throw new Java.Lang.IllegalStateException("Only the original thread that created a view hierarchy can touch its views.");
                _attributes = value;
                AndroidSystem.Print($"[system] window brightness {value.ScreenBrightness}");
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple, SingleTop }
    public class PackageInfo : Java.Lang.Object { public string VersionName { get; internal set; } }

    public class PackageManager : Java.Lang.Object
    {
        public sealed class PackageInfoFlags { public static PackageInfoFlags Of(long value) => new PackageInfoFlags(); }
        /// <summary>
        /// Ignores the package name and flags and always returns a PackageInfo; Android throws
        /// NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo { VersionName = AndroidSystem.VersionName };
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) => GetPackageInfo(packageName, 0);
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { ClearTop = 0x4000000, SingleTop = 0x20000000, NewTask = 0x10000000, ClearTask = 0x8000, LaunchedFromHistory = 0x100000 }
    public enum FileCreationMode { Private = 0 }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Java.Lang.Class cls) { Type = cls.Type; }
        public Type Type { get; }
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string AlarmService = "alarm", PowerService = "power", BluetoothService = "bluetooth", NotificationService = "notification", JobSchedulerService = "jobscheduler", WifiService = "wifi";

        public string PackageName => AndroidSystem.PackageName;
        public PackageManager PackageManager { get; } = new PackageManager();
        public Context ApplicationContext => Android.App.Application.Context;

        /// <summary>
        /// Builds a new manager object on every call, whereas Android returns the service the
        /// context already holds.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case AlarmService: return new Android.App.AlarmManager();
                case PowerService: return new PowerManager();
                case BluetoothService: return new Android.Bluetooth.BluetoothManager();
                case NotificationService: return new Android.App.NotificationManager();
                case JobSchedulerService: return new Android.App.Job.JobScheduler();
                case WifiService: return new Android.Net.Wifi.WifiManager();
            }
            return null;
        }

        /// <summary>As on Android, a context that is not an activity has no task to start it in.</summary>
        public virtual void StartActivity(Intent intent)
        {
            if (!(this is Android.App.Activity) && !intent.Flags.HasFlag(ActivityFlags.NewTask))
                throw new Android.Util.AndroidRuntimeException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag.");
            AndroidSystem.StartActivity(intent);
        }
        public void StartService(Intent service) => AndroidSystem.StartService(service, false);
        public void StartForegroundService(Intent service) => AndroidSystem.StartService(service, true);
        public bool StopService(Intent service) => AndroidSystem.StopService(service);
        /// <summary>
        /// Ignores mode and reloads the file into a new object on each call; Android keeps one
        /// shared instance per name.
        /// </summary>
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => new SharedPreferences(name);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context context, Type type) { Component = type; }

        public Type Component { get; }
        public string Action { get; set; }
        public ActivityFlags Flags { get; set; }
        public Android.Net.Uri Data { get; private set; }
        public Dictionary<string, object> Extras { get; } = new Dictionary<string, object>();

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string name, bool value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, object value) { Extras[name] = value; return this; }
        public Intent PutExtras(Intent src) { foreach (var e in src.Extras) Extras[e.Key] = e.Value; return this; }
        public Intent PutExtras(Bundle extras) { foreach (var e in extras.Values) Extras[e.Key] = e.Value; return this; }

        public int GetIntExtra(string name, int defaultValue) => Extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public bool GetBooleanExtra(string name, bool defaultValue) => Extras.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
        public Java.Lang.Object GetParcelableExtra(string name) => Extras.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;
        public Java.Lang.Object GetParcelableExtra(string name, Java.Lang.Class clazz) => GetParcelableExtra(name);
        public IList GetParcelableArrayExtra(string name) => Extras.TryGetValue(name, out var v) ? v as IParcelable[] : null;
        public IList GetParcelableArrayExtra(string name, Java.Lang.Class clazz) => GetParcelableArrayExtra(name);
        public IList GetParcelableArrayListExtra(string name) => Extras.TryGetValue(name, out var v) ? v as IList : null;
        public IList GetParcelableArrayListExtra(string name, Java.Lang.Class clazz) => GetParcelableArrayListExtra(name);
    }

    public class IntentFilter : Java.Lang.Object
    {
        public class MalformedMimeTypeException : Java.Lang.Throwable { public MalformedMimeTypeException(string type) : base(type) { } }

        readonly List<string> _actions = new List<string>(), _types = new List<string>();
        public IntentFilter(string action) { _actions.Add(action); }

        public void AddDataType(string type)
        {
            if (type.IndexOf('/') <= 0 || type.EndsWith("/")) throw new MalformedMimeTypeException(type);
            _types.Add(type);
        }
        public string GetDataType(int index) => index < _types.Count ? _types[index] : null;
        public string GetAction(int index) => _actions[index];
        public bool HasAction(string action) => _actions.Contains(action);

        /// <summary>As Android matches a MIME type: exact, or "type/*".</summary>
        public bool HasDataType(string type) => _types.Any(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase) || (t.EndsWith("/*") && type.StartsWith(t.Substring(0, t.Length - 1), StringComparison.OrdinalIgnoreCase)));
    }

    public interface ISharedPreferencesEditor : IDisposable
    {
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
    }

    public interface ISharedPreferences : IDisposable
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    /// <summary>One JSON file a preferences name in the device's data folder.</summary>
    class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string _name;
        readonly Dictionary<string, string> _values;
        public SharedPreferences(string name) { _name = name; _values = AndroidSystem.LoadPrefs(name); }
        public string GetString(string key, string defValue) => _values.TryGetValue(key, out var v) ? v : defValue;
        /// <summary>
        /// Returns the same object, so PutString changes what GetString returns at once, before
        /// Commit; on Android, edits made through an editor stay unseen until they are committed or
        /// applied.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;
        public ISharedPreferencesEditor PutString(string key, string value) { _values[key] = value; return this; }
        /// <summary>
        /// Always returns true; Android returns false when the write fails.
        /// </summary>
        public bool Commit() { AndroidSystem.SavePrefs(_name, _values); return true; }
        public void Dispose() { }
    }
}
