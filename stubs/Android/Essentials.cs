// Stand-in for Xamarin.Essentials' Android build: Platform, Preferences, SecureStorage,
// Permissions (checked against the app's manifest), Vibration and MainThread.
using System;
using System.Threading.Tasks;
using Android;
using Android.App;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Does nothing in this stub; Xamarin.Essentials keeps the application and registers for
        /// its activity lifecycle callbacks.
        /// </summary>
        public static void Init(Application application) { }
    }

    public static class Preferences
    {
        static string _Name => AndroidSystem.PackageName + ".xamarinessentials";
        public static string Get(string key, string defaultValue) => AndroidSystem.LoadPrefs(_Name).TryGetValue(key, out var v) ? v : defaultValue;
        public static bool Get(string key, bool defaultValue) => bool.TryParse(Get(key, null), out var v) ? v : defaultValue;
        public static void Set(string key, string value)
        {
            var values = AndroidSystem.LoadPrefs(_Name);
            values[key] = value;
            AndroidSystem.SavePrefs(_Name, values);
        }
        public static void Set(string key, bool value) => Set(key, value.ToString());
    }

    /// <summary>Kept in its own preferences file; the stand-in does not encrypt it.</summary>
    public static class SecureStorage
    {
        static string _Name => AndroidSystem.PackageName + ".xamarinessentials.securestorage";
        public static Task<string> GetAsync(string key) => Task.FromResult(AndroidSystem.LoadPrefs(_Name).TryGetValue(key, out var v) ? v : null);
        public static Task SetAsync(string key, string value)
        {
            var values = AndroidSystem.LoadPrefs(_Name);
            values[key] = value;
            AndroidSystem.SavePrefs(_Name, values);
            return Task.CompletedTask;
        }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public class PermissionException : UnauthorizedAccessException { public PermissionException(string message) : base(message) { } }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new() => new T().CheckStatusAsync();
        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new() => new T().RequestAsync();

        internal static void EnsureDeclared(string permission)
        {
            if (!AndroidSystem.DeclaredPermissions.Contains(permission))
                throw new PermissionException($"You need to declare using the permission: `{permission}` in your AndroidManifest.xml");
        }

        public abstract class BasePermission
        {
            public abstract Task<PermissionStatus> CheckStatusAsync();
            public abstract Task<PermissionStatus> RequestAsync();
        }

        public class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string, bool)[0];

            public override Task<PermissionStatus> CheckStatusAsync()
            {
                foreach (var (permission, isRuntime) in RequiredPermissions)
                {
                    EnsureDeclared(permission);
                    if (isRuntime && !AndroidSystem.Granted.Contains(permission)) return Task.FromResult(PermissionStatus.Denied);
                }
                return Task.FromResult(PermissionStatus.Granted);
            }

            /// <summary>Asks the user for each runtime permission not yet granted.</summary>
            public override Task<PermissionStatus> RequestAsync()
            {
                if (!AndroidSystem.IsMainThread) throw new PermissionException("Permission request must be invoked on main thread.");
                var status = PermissionStatus.Granted;
                foreach (var (permission, isRuntime) in RequiredPermissions)
                {
                    EnsureDeclared(permission);
                    if (!isRuntime || AndroidSystem.Granted.Contains(permission)) continue;
                    if (AndroidSystem.Ask(permission)) AndroidSystem.Granted.Add(permission);
                    else status = PermissionStatus.Denied;
                }
                return Task.FromResult(status);
            }
        }
    }

    public static class Vibration
    {
        public static void Vibrate()
        {
            Permissions.EnsureDeclared("android.permission.VIBRATE");
            AndroidSystem.Print("[system] vibrate 500 ms");
        }
    }

    public static class MainThread
    {
        /// <summary>Runs at once when already on the main thread, else posts to it.</summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            if (AndroidSystem.IsMainThread) action(); else AndroidSystem.Post(action);
        }
    }
}
