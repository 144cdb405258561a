/*
 * Implements the NFC and client-device control services as POSTs of JSON bodies to fixed paths
 * under each location's URL. Each call reads one boolean field from the JSON reply. HTTP errors,
 * timeouts and replies that are not JSON objects all surface to the caller as exceptions. Every
 * call goes through one shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORMEVEX
{
    /// <summary>
    /// JSON over HTTP to a location's server: the URL is the location's, the bearer token the
    /// session's for that location.
    /// </summary>
    public abstract class CYDAVIAServiceClient
    {
        /// <summary>
        /// One static client serves all subclasses and threads; a request that runs past 30 seconds
        /// fails with TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        protected static async Task<JObject> PostAsync(string url, string path, string token, object body)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, url.TrimEnd('/') + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using (var response = await _httpClient.SendAsync(request))
                {
                    // A non-2xx status throws HttpRequestException, which nothing here catches.
                    response.EnsureSuccessStatusCode();
                    // JObject.Parse throws when the body is empty or is not a JSON object, for
                    // example an array.
                    return JObject.Parse(await response.Content.ReadAsStringAsync());
                }
            }
        }
    }

    public class CYDAVIANfcControlService : CYDAVIAServiceClient, IVIKINfcControlService
    {
        public async Task<bool> NfcDeviceActivatedAsync(string url, string token, string deviceUuid, string nfcDeviceId)
        {
            // The anonymous object serializes with its member names as written:
            // {"deviceUuid":…,"nfcDeviceId":…}.
            var result = await PostAsync(url, "/api/nfc/activated", token, new { deviceUuid, nfcDeviceId });
            // A missing or null "success" field gives false.
            return (bool?)result["success"] ?? false;
        }
    }

    public class CYDAVIAClientDeviceControlService : CYDAVIAServiceClient, IVIKIClientDeviceControlService
    {
        public async Task<bool> ProcessRangingDataAsync(string url, string token, string deviceUuid, DateTime from, DateTime to, IEnumerable<CYDAVIARangingBeacon> beacons)
        {
            // Json.NET writes the DateTimes in ISO 8601 and the beacons with their PascalCase
            // property names.
            var result = await PostAsync(url, "/api/beacons/ranging", token, new { deviceUuid, from, to, beacons });
            return (bool?)result["presenceChanged"] ?? false;
        }

        public async Task<bool> IsLocationActiveAsync(string url, string token, string deviceUuid)
        {
            var result = await PostAsync(url, "/api/location/active", token, new { deviceUuid });
            // Defaults to true, so a reply without "active" keeps the location.
            return (bool?)result["active"] ?? true;
        }
    }
}
