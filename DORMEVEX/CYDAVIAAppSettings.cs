/*
 * Supplies the build configuration, the settings kept on the device and a stable device id.
 * CYDAVIAAppConfiguration fills itself once, at construction, from a JSON resource embedded in the
 * base assembly. CYDAVIAAppSettings and CYDAVIADevice go to Xamarin.Essentials storage on every
 * access and hold no copy in memory, so every instance sees the same stored values. Arrays are
 * stored as JSON strings in Preferences, and tokens are read from SecureStorage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Xamarin.Essentials;

namespace DORMEVEX
{
    /// <summary>
    /// The build's configuration: EnableWebCache from the caller, the rest from the JSON file
    /// "configuration.json" embedded in the base assembly.
    /// </summary>
    public class CYDAVIAAppConfiguration : IVIKIAppConfiguration
    {
        public CYDAVIAAppConfiguration(Assembly[] assemblies, Assembly baseAssembly, bool enableWebCache)
        {
            // First throws InvalidOperationException when no resource name ends with
            // "configuration.json"; when several do, the first one in the manifest list is used.
            var name = baseAssembly.GetManifestResourceNames().First(n => n.EndsWith("configuration.json"));
            using (var reader = new StreamReader(baseAssembly.GetManifestResourceStream(name)))
                JsonConvert.PopulateObject(reader.ReadToEnd(), this, new JsonSerializerSettings { Converters = { new StringEnumConverter() } });
            // Assigned after PopulateObject, so an EnableWebCache value in the JSON is always
            // replaced by the caller's.
            EnableWebCache = enableWebCache;
        }

        public bool EnableWebCache { get; set; }
        public bool IsShowroom { get; set; }
        public bool DiagnosticsShowDebugNotifications { get; set; }
        public CYDAVIAAutomaticLoginType AutomaticLoginType { get; set; }
    }

    /// <summary>
    /// Settings kept on the device: plain values in Preferences, tokens in SecureStorage.
    /// </summary>
    public class CYDAVIAAppSettings : IVIKIAppSettings
    {
        public const string ContinuousRunningKey = "ContinuousRunning";
        public const string LocationsKey = "Locations";
        public const string BeaconsMonitoringEnabledLocationsKey = "BeaconsMonitoringEnabledLocations";
        public const string TokensKey = "Tokens";

        public bool ContinuousRunning
        {
            get => Preferences.Get(ContinuousRunningKey, false);
            set => Preferences.Set(ContinuousRunningKey, value);
        }

        public CYDAVIALocation[] Locations
        {
            // A missing key gives an empty array, never null.
            get => _Get<CYDAVIALocation[]>(LocationsKey) ?? new CYDAVIALocation[0];
            // Assigning null stores the text "null", which reads back as null and so gives an
            // empty array from the getter.
            set => Preferences.Set(LocationsKey, JsonConvert.SerializeObject(value));
        }

        public string[] BeaconsMonitoringEnabledLocations
        {
            // Unlike Locations, this returns null when nothing is stored, so callers must
            // coalesce.
            get => _Get<string[]>(BeaconsMonitoringEnabledLocationsKey);
            set => Preferences.Set(BeaconsMonitoringEnabledLocationsKey, JsonConvert.SerializeObject(value));
        }

        public async Task<IEnumerable<CYDAVIALocationToken>> GetTokensAsync()
        {
            var json = await SecureStorage.GetAsync(TokensKey);
            // A token list that was never stored gives an empty sequence rather than null.
            return json == null ? new CYDAVIALocationToken[0] : JsonConvert.DeserializeObject<CYDAVIALocationToken[]>(json);
        }

        private static T _Get<T>(string key) where T : class
        {
            // The cast to string picks the string overload of Preferences.Get, so a missing key
            // gives null.
            var json = Preferences.Get(key, (string)null);
            return json == null ? null : JsonConvert.DeserializeObject<T>(json);
        }
    }

    public class CYDAVIADevice : IVIKIDevice
    {
        private const string _UuidKey = "DeviceUuid";

        /// <summary>
        /// Made on the first read and kept in Preferences.
        /// </summary>
        public string Uuid
        {
            get
            {
                var uuid = Preferences.Get(_UuidKey, (string)null);
                if (uuid == null)
                {
                    // On the first read a new GUID in its default 36-character hyphenated form is
                    // stored; every later read returns that same value until the stored
                    // preferences are cleared.
                    uuid = Guid.NewGuid().ToString();
                    Preferences.Set(_UuidKey, uuid);
                }
                return uuid;
            }
        }
    }
}
