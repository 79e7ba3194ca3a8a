using System.Net;
using InternetMouse.Core.Network;
using InternetMouse.Core.Security;
using InternetMouse.Core.Session;
using InternetMouse.Protocol;
using Microsoft.Extensions.Logging;

// The PC side of InternetMouse. Options:
//   --port N                 local WebSocket port (8765)
//   --data-dir DIR           device identity and trust store (the user's local app data)
//   --mdns-target HOST:PORT  where announcements go (the mDNS group, 224.0.0.251:5353)
//   --vps-url URL            the VPS rendezvous and relay server; the relay is off without it
//   --vps-api-prefix P, --vps-ws-prefix P   path prefixes on that server ("")
string? Option(string name)
{
    var i = Array.IndexOf(args, "--" + name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true));
var logger = loggerFactory.CreateLogger("InternetMouse");

var port = int.Parse(Option("port") ?? "8765");
var dataDir = Option("data-dir") ?? Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InternetMouse");
Directory.CreateDirectory(dataDir);

// The identity made on the first run is kept beside the trust store, its private key protected.
var idPath = Path.Combine(dataDir, "device_id.txt");
var keyPath = Path.Combine(dataDir, "device_key.dat");
DeviceIdentity identity;
if (File.Exists(idPath) && File.Exists(keyPath))
{
    identity = DeviceIdentity.FromProtectedKey(File.ReadAllText(idPath).Trim(), File.ReadAllBytes(keyPath));
}
else
{
    identity = DeviceIdentity.GenerateNew();
    File.WriteAllBytes(keyPath, identity.ProtectPrivateKey());
    File.WriteAllText(idPath, identity.DeviceId);
}

var trustStore = new DpapiTrustStore(Path.Combine(dataDir, "trusted_devices.dat"));
var sessionManager = new SessionManager(identity, trustStore, logger);

var server = new LocalWebSocketServer(port, logger);
server.ClientConnected += sessionManager.HandleNewConnectionAsync;
server.Start();

var mdnsTarget = Option("mdns-target") is { } target ? IPEndPoint.Parse(target) : null;
using var mdns = new MdnsAdvertiser(port, identity.DeviceId, identity.Fingerprint, Environment.MachineName,
    logger, mdnsTarget);
mdns.Start();

VpsRelayService? relay = null;
if (Option("vps-url") is { } vpsUrl)
{
    var settings = new VpsSettings
    {
        Enabled = true,
        BaseUrl = vpsUrl,
        ApiPrefix = Option("vps-api-prefix") ?? "",
        WebSocketPrefix = Option("vps-ws-prefix") ?? ""
    };
    // The relay logs each StatusChanged ("VPS: ...") through the logger it is given.
    relay = new VpsRelayService(settings, new VpsApiClient(settings, loggerFactory.CreateLogger<VpsApiClient>()),
        identity, sessionManager, trustStore, loggerFactory.CreateLogger<VpsRelayService>());
    relay.PhonePaired += device => logger.LogInformation("Phone paired: {Name} ({Fingerprint})",
        device.DisplayName, device.Fingerprint);
    await relay.StartAsync();
    if (await relay.CreatePairingAsync() is { } pairing)
        Console.WriteLine($"Pairing code: {pairing.ManualCode}  token: {pairing.Token}  (expires {pairing.ExpiresAt:u})");
}

var lanAddresses = LocalWebSocketServer.GetLanIpv4Addresses();
Console.WriteLine($"Device id: {identity.DeviceId}");
Console.WriteLine($"Fingerprint: {identity.Fingerprint}");
Console.WriteLine($"Port: {port}  LAN addresses: {(lanAddresses.Count == 0 ? "none" : string.Join(", ", lanAddresses))}");
Console.WriteLine("Running; Ctrl+C stops.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;

await server.StopAsync();
mdns.Stop();
if (relay is not null)
    await relay.StopAsync();
