/*
 * Asks the user for Android settings and runtime permissions and reports each answer as a
 * Task<bool>. The two settings requests need the current activity to be MainActivity. They create
 * a CYDAVIAActivityResultListner on it, launch a system intent with StartActivityForResult and
 * return the listener's task. The permission requests go through Xamarin.Essentials and report
 * true only for Granted.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Plugin.CurrentActivity;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace DORMEVEX.Droid
{
    public static class CYDAVIAPermissionsRequestService
    {
        public static Task<bool> BatteryOptimizationsRequestIgnore()
        {
            // With no current activity nothing can be launched, so the method reports false at
            // once instead of throwing.
            if (CrossCurrentActivity.Current == null || CrossCurrentActivity.Current.Activity == null)
                return Task.FromResult(false);

            // The cast throws InvalidCastException if the foreground activity is not MainActivity.
            var activity = (MainActivity)CrossCurrentActivity.Current.Activity;
            var result = new CYDAVIAActivityResultListner(activity);
            var intent = new Intent(global::Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
            // The package: URI names this app, so the system dialog asks about exempting this
            // package only.
            intent.SetData(global::Android.Net.Uri.Parse("package:" + activity.PackageName));
            // The listener was created before this launch, and its task, not this call, carries
            // the user's answer; request code 3 differs from the 2 that BluetoothRequestEnable
            // uses.
            activity.StartActivityForResult(intent, 3);

            return result.Task;
        }

        #region [====== Bluetooth ======]
        public static Task<bool> BluetoothRequestEnable()
        {
            if (CrossCurrentActivity.Current == null || CrossCurrentActivity.Current.Activity == null)
                return Task.FromResult(false);

            var activity = (MainActivity)CrossCurrentActivity.Current.Activity;
            var result = new CYDAVIAActivityResultListner(activity);
            var intent = new Intent(BluetoothAdapter.ActionRequestEnable);
            activity.StartActivityForResult(intent, 2);

            return result.Task;
        }
        public static async Task<bool> BluetoothRequestScan()
        {
            var result = await Permissions.RequestAsync<CYDAVIABluetoothPermissions>();
            // Denied, Disabled, Restricted and Unknown all map to false, so callers cannot tell a
            // refusal from an unsupported permission.
            return result == PermissionStatus.Granted;
        }
        #endregion

        public static async Task<bool> PostNotifications()
        {
            var result = await Permissions.RequestAsync<CYDAVIAPostNotificationsPermission>();
            return result == PermissionStatus.Granted;
        }
    }
}
