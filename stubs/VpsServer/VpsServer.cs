// Stand-in for the VPS rendezvous and relay server (not in this repository), written from what
// VpsApiClient, VpsSettings and VpsRelayService send and read, with empty API and WebSocket
// prefixes. Start: dotnet run --project stubs/VpsServer -- --urls http://127.0.0.1:5080
// Optional setting: ICE servers to hand out, e.g. --IceServers:0:urls:0=stun:127.0.0.1:3478
//
// Routes; all but health and register want "Authorization: Bearer <access_token>" (401 without):
//   GET  /internetmouse/health                 200 "ok"
//   POST /devices/register {device_id, platform, public_key, fingerprint, name}
//        -> {server_device_id (36 characters, stable per device_id), access_token, expires_in}
//   POST /pairings/create                      -> {pairing_id, token, manual_code, expires_at}
//   GET  /turn/credentials                     -> {ice_servers, ttl_seconds}
//   WS   /device?token=<access_token>          the relay
//
// The phone's side: it registers the same way (platform "android"), then
//   POST /pairings/claim {token} or {manual_code}  -> {server_device_id} of the device that made
//        the pairing, which gets PAIRING_COMPLETED {phoneDeviceId, phoneFingerprint,
//        phoneDisplayName, phonePublicKey}; an unknown or expired code gets 404;
//   opens /device and relays:
//   - binary [1][36-byte target server_device_id][data]: arrives as [1][36-byte sender id][data];
//   - JSON {type, payload: {targetDeviceId, ...}} of type SESSION_REQUEST, RELAY_DATA,
//     WEBRTC_OFFER, WEBRTC_ANSWER, WEBRTC_ICE or SESSION_CLOSED: arrives with
//     payload.fromDeviceId set to the sender.
//   A message for a device that is not connected gets {type: "ERROR", payload: {message,
//   targetDeviceId}} back. When a device's socket closes, each device it relayed with gets
//   DEVICE_OFFLINE {deviceId}.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace InternetMouse.VpsServer;

public static class VpsServerApp
{
    private const int DeviceIdLength = 36;
    private static readonly string[] RelayedTypes =
        ["SESSION_REQUEST", "RELAY_DATA", "WEBRTC_OFFER", "WEBRTC_ANSWER", "WEBRTC_ICE", "SESSION_CLOSED"];

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var iceServers = app.Configuration.GetSection("IceServers").Get<IceServer[]>() ?? [];
        var devices = new ConcurrentDictionary<string, Device>();   // by the device's own id
        var tokens = new ConcurrentDictionary<string, Device>();    // by access token
        var pairings = new ConcurrentDictionary<string, Pairing>(); // by pairing id
        var connections = new ConcurrentDictionary<string, Connection>(); // by server_device_id

        Device? Authorize(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var device) ? device : null;
        }

        app.UseWebSockets();
        app.MapGet("/internetmouse/health", () => "ok");

        app.MapPost("/devices/register", (RegisterRequest body) =>
        {
            var device = devices.GetOrAdd(body.device_id, _ => new Device(Guid.NewGuid().ToString(),
                body.device_id, body.public_key, body.fingerprint, body.name));
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = device;
            return Results.Ok(new { server_device_id = device.ServerDeviceId, access_token = token, expires_in = 3600 });
        });

        app.MapPost("/pairings/create", (HttpRequest request) =>
        {
            if (Authorize(request) is not { } device) return Results.Unauthorized();
            var pairing = new Pairing(Guid.NewGuid().ToString(), Guid.NewGuid().ToString("N"),
                Random.Shared.Next(100_000_000).ToString("D8"), DateTimeOffset.UtcNow.AddMinutes(5), device);
            pairings[pairing.PairingId] = pairing;
            return Results.Ok(new
            {
                pairing_id = pairing.PairingId,
                token = pairing.Token,
                manual_code = pairing.ManualCode,
                expires_at = pairing.ExpiresAt
            });
        });

        app.MapPost("/pairings/claim", async (HttpRequest request, ClaimRequest body) =>
        {
            if (Authorize(request) is not { } phone) return Results.Unauthorized();
            var pairing = pairings.Values.FirstOrDefault(p => p.ExpiresAt > DateTimeOffset.UtcNow
                && (p.Token == body.token || p.ManualCode == body.manual_code));
            if (pairing is null || !pairings.TryRemove(pairing.PairingId, out _)) return Results.NotFound();
            if (connections.TryGetValue(pairing.Creator.ServerDeviceId, out var pc))
            {
                await pc.SendTextAsync(Envelope("PAIRING_COMPLETED", new JsonObject
                {
                    ["phoneDeviceId"] = phone.DeviceId,
                    ["phoneFingerprint"] = phone.Fingerprint,
                    ["phoneDisplayName"] = phone.Name,
                    ["phonePublicKey"] = phone.PublicKey
                }));
            }
            return Results.Ok(new { server_device_id = pairing.Creator.ServerDeviceId });
        });

        app.MapGet("/turn/credentials", (HttpRequest request) => Authorize(request) is null
            ? Results.Unauthorized()
            : Results.Ok(new { ice_servers = iceServers, ttl_seconds = 3600 }));

        app.Map("/device", async context =>
        {
            if (!tokens.TryGetValue(context.Request.Query["token"].ToString(), out var device)
                || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var self = new Connection(device.ServerDeviceId, socket);
            connections[self.Id] = self;
            try
            {
                await RelayAsync(self, connections, app.Lifetime.ApplicationStopping);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // The device dropped.
            }
            finally
            {
                connections.TryRemove(KeyValuePair.Create(self.Id, self));
                foreach (var partnerId in self.Partners.Keys)
                {
                    if (connections.TryGetValue(partnerId, out var partner))
                        await partner.SendTextAsync(Envelope("DEVICE_OFFLINE", new JsonObject { ["deviceId"] = self.Id }));
                }
            }
        });

        return app;
    }

    private static async Task RelayAsync(Connection self, ConcurrentDictionary<string, Connection> connections,
        CancellationToken stopping)
    {
        var buffer = new byte[64 * 1024];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await self.Socket.ReceiveAsync(buffer, stopping);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await self.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            var data = message.ToArray();
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                if (data.Length <= 1 + DeviceIdLength || data[0] != 1) continue;
                var targetId = Encoding.ASCII.GetString(data, 1, DeviceIdLength).TrimEnd();
                if (await TargetAsync(self, targetId, connections) is not { } target) continue;
                Encoding.ASCII.GetBytes(self.Id.PadRight(DeviceIdLength), 0, DeviceIdLength, data, 1);
                await target.SendAsync(data, WebSocketMessageType.Binary);
            }
            else
            {
                var envelope = JsonNode.Parse(data)!.AsObject();
                var type = envelope["type"]?.GetValue<string>();
                if (!RelayedTypes.Contains(type) || envelope["payload"] is not JsonObject payload) continue;
                var targetId = payload["targetDeviceId"]?.GetValue<string>() ?? "";
                if (await TargetAsync(self, targetId, connections) is not { } target) continue;
                payload["fromDeviceId"] = self.Id;
                await target.SendTextAsync(envelope.ToJsonString());
            }
        }
    }

    /// <summary>The connected target, the two then relaying with each other; else ERROR to the sender.</summary>
    private static async Task<Connection?> TargetAsync(Connection self, string targetId,
        ConcurrentDictionary<string, Connection> connections)
    {
        if (connections.TryGetValue(targetId, out var target))
        {
            self.Partners[targetId] = 0;
            target.Partners[self.Id] = 0;
            return target;
        }

        await self.SendTextAsync(Envelope("ERROR", new JsonObject
        {
            ["message"] = "target device is not connected",
            ["targetDeviceId"] = targetId
        }));
        return null;
    }

    private static string Envelope(string type, JsonObject payload) =>
        new JsonObject { ["type"] = type, ["payload"] = payload }.ToJsonString();

    private sealed record Device(string ServerDeviceId, string DeviceId, string PublicKey, string Fingerprint, string Name);

    private sealed record Pairing(string PairingId, string Token, string ManualCode, DateTimeOffset ExpiresAt, Device Creator);

    private sealed record RegisterRequest(string device_id, string platform, string public_key, string fingerprint, string name);

    private sealed record ClaimRequest(string? token, string? manual_code);

    public sealed record IceServer(string[] urls, string? username = null, string? credential = null);

    private sealed class Connection(string id, WebSocket socket)
    {
        private readonly SemaphoreSlim _sendGate = new(1, 1);

        public string Id => id;
        public WebSocket Socket => socket;
        public ConcurrentDictionary<string, byte> Partners { get; } = new();

        public Task SendTextAsync(string json) => SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text);

        public async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            await _sendGate.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(data, type, true, CancellationToken.None);
            }
            finally
            {
                _sendGate.Release();
            }
        }
    }
}
