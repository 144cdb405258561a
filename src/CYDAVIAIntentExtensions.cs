/*
 * Reads parcelable extras from an Intent in a way that works across Android versions.
 */
using System.Collections;
using Android.Content;
using Android.OS;

namespace DORMEVEX.Droid
{
    internal class CYDAVIAIntentExtensions
    {
        public static Java.Lang.Object GetParcelableExtra(Intent intent, string name, Java.Lang.Class clazz)
        {
            // Tiramisu (API 33) and later use the typed overload that filters by clazz; earlier
            // versions use the untyped call and ignore clazz, so callers must still cast the
            // result.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                return intent.GetParcelableExtra(name, clazz);
            else
                return intent.GetParcelableExtra(name);
        }

        public static IList GetParcelableArrayExtra(Intent intent, string name, Java.Lang.Class clazz)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                return intent.GetParcelableArrayExtra(name, clazz);
            else
                return intent.GetParcelableArrayExtra(name);
        }

        public static IList GetParcelableArrayListExtra(Intent intent, string name, Java.Lang.Class clazz)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                return intent.GetParcelableArrayListExtra(name, clazz);
            else
                return intent.GetParcelableArrayListExtra(name);
        }
    }
}
