using Android.Content;
using Android.Net.Wifi;

namespace DORMEVEX.Droid
{
    public static class CYDAVIANetwork
    {
        /// <summary>
        /// The connected network's SSID without its quotes, or null when none is known.
        /// </summary>
        public static string GetWiFiSSID(Context context)
        {
            var wifiManager = (WifiManager)context.GetSystemService(Context.WifiService);
            var ssid = wifiManager?.ConnectionInfo?.SSID;
            if (string.IsNullOrEmpty(ssid) || ssid == "<unknown ssid>")
                return null;
            return ssid.Trim('"');
        }
    }
}
