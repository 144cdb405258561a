/*
 * Holds the data shapes used by the settings, the HTTP bodies, the configuration and the messages.
 * Most are plain property bags that Json.NET reads and writes under their property names.
 */
using System;
using Newtonsoft.Json;

namespace DORMEVEX
{
    /// <summary>
    /// configuration.json may name these values as text, because the configuration is read with
    /// StringEnumConverter.
    /// </summary>
    public enum CYDAVIAAutomaticLoginType
    {
        None,
        Location
    }

    /// <summary>
    /// Each value's ToString name serves as the WorkManager unique work name and as the worker's
    /// input data, so renaming a value changes which queued work it matches.
    /// </summary>
    public enum CYDAVIALongRuningTask
    {
        RefreshPushNotificationToken,
        CheckActiveLocationChanges
    }

    public enum CYDAVIANfcOperationStatus
    {
        None,
        Normal,
        Verify,
        Write
    }

    public class CYDAVIALocation
    {
        /// <summary>
        /// Compared with each ranging beacon's Uuid to pick that location's beacons.
        /// </summary>
        public Guid Uid { get; set; }
        /// <summary>
        /// Acts as the location's key: tokens and monitoring settings match it ignoring case.
        /// </summary>
        public string Url { get; set; }
        public string Name { get; set; }
    }

    public class CYDAVIALocationToken
    {
        public string Url { get; set; }
        public string Token { get; set; }
    }

    public class CYDAVIANfcTag
    {
        public string Id { get; set; }
        public Guid? LocationUID { get; set; }
    }

    public class CYDAVIANfcInfo
    {
        public CYDAVIANfcInfo(bool isAvailable, bool isEnabled, bool canRead, bool canWrite)
        {
            IsAvailable = isAvailable;
            IsEnabled = isEnabled;
            CanRead = canRead;
            CanWrite = canWrite;
        }

        public bool IsAvailable { get; }
        public bool IsEnabled { get; }
        public bool CanRead { get; }
        public bool CanWrite { get; }
    }

    public class CYDAVIARangingBeacon
    {
        /// <summary>
        /// Lets Json.NET rebuild this get-only type through the constructor, matching each
        /// parameter to a JSON property by name, ignoring case.
        /// </summary>
        [JsonConstructor]
        public CYDAVIARangingBeacon(DateTime timestamp, Guid uuid, int major, int minor, int rssi)
        {
            Timestamp = timestamp;
            Uuid = uuid;
            Major = major;
            Minor = minor;
            Rssi = rssi;
        }

        public DateTime Timestamp { get; }
        public Guid Uuid { get; }
        public int Major { get; }
        public int Minor { get; }
        public int Rssi { get; }
    }

    public class CYDAVIAMessages
    {
        /// <summary>Sent on "LocationsChanged".</summary>
        public class CYDAVIALocationsChanged
        {
            /// <summary>
            /// Holds only the locations removed by that check, not the ones that remain.
            /// </summary>
            public CYDAVIALocation[] RemovedLocations { get; set; }
        }
    }
}
