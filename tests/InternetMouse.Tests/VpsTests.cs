using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using InternetMouse.Core.Network;
using InternetMouse.Core.Security;
using InternetMouse.Core.Session;
using InternetMouse.VpsServer;
using Microsoft.AspNetCore.Builder;
using static InternetMouse.Tests.SendInputLog;

namespace InternetMouse.Tests;

/// <summary>VpsApiClient and VpsRelayService, joined as the program joins them, against the VPS stand-in.</summary>
public sealed class VpsTests : IAsyncLifetime
{
    private readonly WebApplication _vps = VpsServerApp.Create(
        ["--urls", "http://127.0.0.1:0", "--IceServers:0:urls:0=stun:127.0.0.1:3478"]);
    private readonly DeviceIdentity _identity = DeviceIdentity.GenerateNew();
    private readonly DpapiTrustStore _trustStore = new(Path.Combine(Directory.CreateTempSubdirectory().FullName, "trusted_devices.dat"));
    private readonly ConcurrentQueue<string> _statuses = new();
    private SessionManager _manager = null!;
    private VpsSettings _settings = null!;
    private VpsRelayService _relay = null!;

    public async Task InitializeAsync()
    {
        Clear();
        await _vps.StartAsync();
        _settings = new VpsSettings { Enabled = true, BaseUrl = _vps.Urls.Single() };
        _manager = new SessionManager(_identity, _trustStore);
        _relay = new VpsRelayService(_settings, new VpsApiClient(_settings), _identity, _manager, _trustStore);
        _relay.StatusChanged += (_, status) => _statuses.Enqueue(status);
        await _relay.StartAsync();
        await Phone.Eventually(() => _relay.IsConnected);
    }

    public async Task DisposeAsync()
    {
        await _relay.DisposeAsync();
        await _vps.StopAsync();
    }

    private async Task<RelayPhone> StartRelaySessionAsync()
    {
        var phone = await RelayPhone.ConnectAsync(_settings.BaseUrl, _relay.ServerDeviceId!);
        await phone.SendJsonAsync("SESSION_REQUEST", new { targetDeviceId = _relay.ServerDeviceId });
        await phone.Phone.StartAsync();
        return phone;
    }

    [Fact]
    public async Task Api_registers_once_checks_health_creates_pairings_and_lists_ice_servers()
    {
        var api = new VpsApiClient(_settings);
        var registration = await api.RegisterAsync(_identity);
        Assert.Same(registration, await api.RegisterAsync(_identity));
        Assert.Equal(36, registration.ServerDeviceId.Length);

        Assert.True((await api.CheckHealthAsync()).Ok);
        var closed = new VpsApiClient(new VpsSettings { BaseUrl = $"http://127.0.0.1:{Phone.FreePort()}" });
        Assert.False((await closed.CheckHealthAsync()).Ok);

        var pairing = await api.CreatePairingAsync(registration.AccessToken);
        Assert.NotEmpty(pairing.ManualCode);
        Assert.True(pairing.ExpiresAt > DateTimeOffset.UtcNow);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.CreatePairingAsync("not-a-token"));

        Assert.Equal(["stun:127.0.0.1:3478"], (await api.GetIceServersAsync(registration.AccessToken)).Single().Urls);
    }

    [Fact]
    public async Task Relay_carries_a_session_until_the_phone_closes_it()
    {
        var phone = await StartRelaySessionAsync();
        await phone.Phone.SendAsync(new MouseMoveMessage(2, Phone.Now, 4, 4));
        await ExpectAsync(Mouse(4, 4, 0, 0x1));
        await phone.SendJsonAsync("RELAY_DATA", new
        {
            targetDeviceId = _relay.ServerDeviceId,
            payload = Convert.ToBase64String(phone.Phone.Seal(new PingMessage(3, Phone.Now, 9)))
        });
        Assert.Equal(9u, (await phone.Phone.ReceiveAsync<PongMessage>()).PingId);

        var other = await RelayPhone.ConnectAsync(_settings.BaseUrl, _relay.ServerDeviceId!);
        await other.SendJsonAsync("SESSION_REQUEST", new { targetDeviceId = _relay.ServerDeviceId });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            other.Bridge.ReceiveAsync(new CancellationTokenSource(500).Token));

        await phone.SendJsonAsync("SESSION_CLOSED", new { targetDeviceId = _relay.ServerDeviceId });
        await Phone.Eventually(() => !_manager.HasActiveSession && _statuses.Contains("VPS online — sessão encerrada"));
    }

    [Fact]
    public async Task Phone_claiming_a_pairing_lands_in_the_trust_store()
    {
        var paired = new TaskCompletionSource<TrustedDevice>();
        _relay.PhonePaired += device => paired.TrySetResult(device);
        var pairing = await _relay.CreatePairingAsync();
        var phone = await RelayPhone.ConnectAsync(_settings.BaseUrl, "");

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", phone.Token);
        var claim = await http.PostAsJsonAsync(_settings.BaseUrl + "/pairings/claim", new { manual_code = pairing!.ManualCode });
        Assert.Equal(_relay.ServerDeviceId, (await claim.Content.ReadFromJsonAsync<JsonObject>())!["server_device_id"]!.GetValue<string>());

        var device = await paired.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(phone.Phone.Identity.PublicKeyBytes, device.PublicKey);
        Assert.Equal(phone.Phone.Identity.DeviceId, _trustStore.FindByFingerprint(phone.Phone.Identity.Fingerprint)?.DeviceId);
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsJsonAsync(_settings.BaseUrl + "/pairings/claim", new { pairing.ManualCode })).StatusCode);
    }

    [Fact]
    public async Task WebRtc_offer_moves_the_session_to_the_data_channel_and_back_to_the_relay_when_it_drops()
    {
        var phone = await StartRelaySessionAsync();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await phone.SendJsonAsync("WEBRTC_OFFER", new
        {
            targetDeviceId = _relay.ServerDeviceId,
            sdp = $"v=0\r\nm=application 9 TCP webrtc-datachannel\r\na=candidate:1 1 tcp 1 127.0.0.1 {((IPEndPoint)listener.LocalEndpoint).Port} typ host\r\n"
        });
        Assert.Contains("webrtc-datachannel", (await phone.ReceiveJsonAsync("WEBRTC_ANSWER"))["payload"]!["sdp"]!.ToString());

        // The offering side of the SIPSorcery stand-in's wire form: length-prefixed frames, the label first.
        using var tcp = await listener.AcceptTcpClientAsync(Phone.Timeout);
        var stream = tcp.GetStream();
        Task WriteFrame(byte[] data)
        {
            var header = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(header, data.Length);
            stream.Write([.. header, .. data]);
            return Task.CompletedTask;
        }
        await WriteFrame("input"u8.ToArray());
        var framesOverTcp = 0;
        _ = Task.Run(async () =>
        {
            var header = new byte[4];
            while (await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false) == 4)
            {
                var frame = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
                await stream.ReadExactlyAsync(frame);
                framesOverTcp++;
                phone.Bridge.PushIncoming(frame);
            }
        });
        await Phone.Eventually(() => _statuses.Any(s => s.Contains("sessão P2P (WebRTC host <-> host)")));

        phone.Bridge.SwitchTo(WriteFrame, "webrtc");
        await phone.Phone.SendAsync(new PingMessage(2, Phone.Now, 1));
        Assert.Equal(1u, (await phone.Phone.ReceiveAsync<PongMessage>()).PingId);
        Assert.Equal(1, framesOverTcp);

        tcp.Close();
        await Phone.Eventually(() => _statuses.Any(s => s.Contains("voltou para o relay")));
        phone.Bridge.SwitchTo(phone.SendRelayAsync, "relay");
        await phone.Phone.SendAsync(new PingMessage(3, Phone.Now, 2));
        Assert.Equal(2u, (await phone.Phone.ReceiveAsync<PongMessage>()).PingId);

        await phone.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "gone", Phone.Timeout);
        await Phone.Eventually(() => !_manager.HasActiveSession);
    }

    [Fact]
    public async Task Relay_keeps_trying_until_the_server_answers_and_stops()
    {
        var settings = new VpsSettings { Enabled = true, BaseUrl = $"http://127.0.0.1:{Phone.FreePort()}" };
        var relay = new VpsRelayService(settings, new VpsApiClient(settings), _identity, _manager, _trustStore);
        await relay.StartAsync();
        await Phone.Eventually(() => relay.Status.StartsWith("VPS offline — reconectando… ("));

        var vps = VpsServerApp.Create(["--urls", settings.BaseUrl]);
        await vps.StartAsync();
        await Phone.Eventually(() => relay.IsConnected);
        await relay.StopAsync();
        Assert.Equal("VPS offline — desconectado", relay.Status);
        await vps.StopAsync();
    }
}
