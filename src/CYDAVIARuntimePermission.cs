/*
 * Defines a one-shot awaitable for MainActivity results and two Xamarin.Essentials permission
 * types that declare which Android permissions to request.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.OS;
using Xamarin.Essentials;

namespace DORMEVEX.Droid
{
    /// <summary>
    /// Must be created before the awaited activity result arrives, since it subscribes in the
    /// constructor; the first result of any request code completes Task and detaches the handler.
    /// </summary>
    public class CYDAVIAActivityResultListner
    {
        private readonly MainActivity _activity;
        private readonly TaskCompletionSource<bool> _complete;

        public CYDAVIAActivityResultListner(MainActivity activity)
        {
            _complete = new TaskCompletionSource<bool>();

            _activity = activity;
            _activity.ActivityResult += _OnActivityResult;
        }

        public Task<bool> Task { get { return _complete.Task; } }

        void _OnActivityResult(int requestCode, Result resultCode, global::Android.Content.Intent data)
        {
            _activity.ActivityResult -= _OnActivityResult;
            // Task becomes true only for Result.Ok; cancellation or any other code gives false,
            // and TrySetResult keeps a later call from throwing.
            if (resultCode != Result.Ok)
                _complete.TrySetResult(false);
            else
                _complete.TrySetResult(true);
        }
    }

    public class CYDAVIAPostNotificationsPermission : Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                var list = new List<(string androidPermission, bool isRuntime)>();
                // Only the notification permission is listed, marked as runtime so Essentials
                // checks and requests it through the runtime permission flow.
                list.Add((Manifest.Permission.PostNotifications, true));
                return list.ToArray();
            }
        }
    }

    public class CYDAVIABluetoothPermissions : Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                // Android 12 (S) and later need only BLUETOOTH_SCAN. Older versions use BLUETOOTH
                // and BLUETOOTH_ADMIN plus location, which scanning requires there: fine location
                // on Android 10 and 11 (Q, R), coarse location before.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
                {
                    var list = new List<(string androidPermission, bool isRuntime)>();
                    list.Add((Manifest.Permission.BluetoothScan, true));
                    return list.ToArray();
                }
                else
                {
                    var list = new List<(string androidPermission, bool isRuntime)>();
                    list.Add((Manifest.Permission.Bluetooth, true));
                    list.Add((Manifest.Permission.BluetoothAdmin, true));
                    // Older versions yield three entries, against one on S and later.
                    list.Add((Build.VERSION.SdkInt >= BuildVersionCodes.Q ? Manifest.Permission.AccessFineLocation : Manifest.Permission.AccessCoarseLocation, true));
                    return list.ToArray();
                }
            }
        }
    }
}
