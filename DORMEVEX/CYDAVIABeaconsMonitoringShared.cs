/*
 * Links beacon ranging results and location activity to the location servers. ProcessRangingData
 * forwards beacons to each monitored location's server and runs the caller's callback when any
 * server reports a presence change. CheckActiveLocationChanges asks each stored location's server
 * whether the location is still active, saves the list without the inactive ones and announces
 * them through Xamarin.Forms MessagingCenter. Both methods read locations and tokens afresh from
 * IVIKIAppSettings on every call, and both match a token to a location by Url, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DORMEVEX
{
    public static class CYDAVIABeaconsMonitoringShared
    {
        /// <summary>
        /// Sends each monitored location's server the beacons whose UUID is the location's Uid
        /// (possibly none). When any server answers that the device's presence there changed,
        /// onCheckActiveLocation runs once.
        /// </summary>
        public static async Task ProcessRangingData(IVIKIAppSettings appSettings, IVIKIDevice device, IVIKILogger logger,
            IVIKIClientDeviceControlService clientDeviceControlService, DateTime from, DateTime to,
            IEnumerable<CYDAVIARangingBeacon> rangingBeacons, Action onCheckActiveLocation)
        {
            // A null setting counts as no monitored locations, so no server is called.
            var monitored = appSettings.BeaconsMonitoringEnabledLocations ?? new string[0];
            var locations = appSettings.Locations
                .Where(l => monitored.Any(m => string.Equals(m, l.Url, StringComparison.OrdinalIgnoreCase)));
            var tokens = await appSettings.GetTokensAsync();
            var allBeacons = rangingBeacons ?? new CYDAVIARangingBeacon[0];
            var presenceChanged = false;

            foreach (var location in locations)
            {
                // When several tokens share a URL, the first one wins.
                var token = tokens.FirstOrDefault(t => string.Equals(t.Url, location.Url, StringComparison.OrdinalIgnoreCase));
                if (token == null)
                {
                    logger.Warn($"ProcessRangingData - no token for location {location.Url}.");
                    continue;
                }

                // Guids are compared exactly. Any exception from the service call is not caught
                // here, so a failing server ends the loop, and the callback does not run even when
                // earlier servers reported a change.
                var beacons = allBeacons.Where(b => b.Uuid == location.Uid).ToArray();
                if (await clientDeviceControlService.ProcessRangingDataAsync(location.Url, token.Token, device.Uuid, from, to, beacons))
                {
                    logger.Info($"ProcessRangingData - presence changed at {location.Url}.");
                    presenceChanged = true;
                }
            }

            // The callback runs at most once per call, and only after every location has been
            // processed.
            if (presenceChanged)
                onCheckActiveLocation();
        }

        /// <summary>
        /// Asks each location's server whether the location is still active for this device. Those
        /// that answer no leave the settings and are sent on "LocationsChanged"; a server that
        /// cannot be reached changes nothing.
        /// </summary>
        public static async Task CheckActiveLocationChanges(IVIKIAppSettings appSettings, IVIKIDevice device, IVIKILogger logger,
            IVIKIClientDeviceControlService clientDeviceControlService)
        {
            // From CYDAVIAAppSettings this is never null.
            var locations = appSettings.Locations;
            var tokens = await appSettings.GetTokensAsync();
            var removed = new List<CYDAVIALocation>();

            foreach (var location in locations)
            {
                var token = tokens.FirstOrDefault(t => string.Equals(t.Url, location.Url, StringComparison.OrdinalIgnoreCase));
                // A location without a token is skipped and stays in the settings.
                if (token == null)
                    continue;

                try
                {
                    // CYDAVIAClientDeviceControlService reads a missing "active" field as true, so
                    // only an explicit false removes the location.
                    if (!await clientDeviceControlService.IsLocationActiveAsync(location.Url, token.Token, device.Uuid))
                        removed.Add(location);
                }
                catch (Exception ex)
                {
                    // A server that throws is logged and its location is kept.
                    logger.Warn($"CheckActiveLocationChanges - location {location.Url} could not be checked.", ex);
                }
            }

            logger.Info($"CheckActiveLocationChanges - {removed.Count} of {locations.Length} locations no longer active.");
            if (removed.Count == 0)
                return;

            // Writes back the snapshot read at the start. Except compares by reference, and
            // removed holds those same instances, so with 3 stored and 1 inactive, exactly 2 are
            // saved.
            appSettings.Locations = locations.Except(removed).ToArray();
            // The message object is also the sender, so subscribers must subscribe with
            // CYDAVIALocationsChanged as their sender type and "LocationsChanged" as the message.
            MessagingCenter.Send(new CYDAVIAMessages.CYDAVIALocationsChanged { RemovedLocations = removed.ToArray() }, "LocationsChanged");
        }
    }
}
