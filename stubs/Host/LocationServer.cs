// Stand-in for the locations' server: a small HTTP server on 127.0.0.1 that knows its locations
// (one a path), their tokens and NFC device ids, which are active, and each device's presence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Android;
using Newtonsoft.Json.Linq;

namespace DORMEVEX.Host
{
    public class LocationServer
    {
        public class Location
        {
            public Guid Uid;
            public string Token;
            public HashSet<string> NfcDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public bool Active = true;
            public HashSet<string> PresentDevices = new HashSet<string>();
        }

        readonly HttpListener _listener = new HttpListener();
        public Dictionary<string, Location> Locations { get; } = new Dictionary<string, Location>();
        public string BaseUrl { get; }

        public LocationServer(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    AndroidSystem.BeginWork();
                    try { _Handle(context); } finally { AndroidSystem.EndWork(); }
                }
            });
        }

        public void Stop() => _listener.Close();

        /// <summary>POST /{location}/api/... with a bearer token and a JSON body.</summary>
        void _Handle(HttpListenerContext context)
        {
            var parts = context.Request.Url.AbsolutePath.Trim('/').Split('/', 2);
            var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd() is var s && s.Length > 0 ? s : "{}");
            var token = context.Request.Headers["Authorization"]?.Replace("Bearer ", "");
            var device = (string)body["deviceUuid"];
            JObject answer = null;
            var status = 200;
            if (!Locations.TryGetValue(parts[0], out var location)) status = 404;
            else if (token != location.Token) status = 401;
            else if (parts.Length > 1 && parts[1] == "api/nfc/activated")
            {
                var known = location.NfcDevices.Contains((string)body["nfcDeviceId"]);
                answer = new JObject { ["success"] = known };
                AndroidSystem.Print($"[server] {parts[0]}: NFC device {body["nfcDeviceId"]} activated by {device}: {(known ? "known" : "unknown")}");
            }
            else if (parts.Length > 1 && parts[1] == "api/beacons/ranging")
            {
                var beacons = (JArray)body["beacons"];
                var present = beacons.Count > 0;
                var changed = present ? location.PresentDevices.Add(device) : location.PresentDevices.Remove(device);
                answer = new JObject { ["presenceChanged"] = changed };
                AndroidSystem.Print($"[server] {parts[0]}: {beacons.Count} beacons [{string.Join(" ", beacons.Select(b => $"{b["Uuid"]}:{b["Major"]}:{b["Minor"]}:{b["Rssi"]}"))}] from {device}: {(present ? "present" : "absent")}{(changed ? ", changed" : "")}");
            }
            else if (parts.Length > 1 && parts[1] == "api/location/active")
            {
                answer = new JObject { ["active"] = location.Active };
                AndroidSystem.Print($"[server] {parts[0]}: active for {device}? {(location.Active ? "yes" : "no")}");
            }
            else status = 404;
            if (answer == null) AndroidSystem.Print($"[server] {context.Request.HttpMethod} {context.Request.Url.AbsolutePath}: {status}");
            context.Response.StatusCode = status;
            using (var writer = new StreamWriter(context.Response.OutputStream))
                writer.Write(answer?.ToString() ?? "{}");
        }
    }
}
