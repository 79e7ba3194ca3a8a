using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using InternetMouse.Core.Network;
using InternetMouse.Core.Security;
using InternetMouse.Core.Session;
using InternetMouse.VpsServer;
using static InternetMouse.Tests.SendInputLog;

namespace InternetMouse.Tests;

/// <summary>LocalWebSocketServer handing phones to SessionManager, joined as the program joins them.</summary>
public sealed class LocalSessionTests : IAsyncLifetime
{
    private readonly DpapiTrustStore _trustStore = new(Path.Combine(Directory.CreateTempSubdirectory().FullName, "trusted_devices.dat"));
    private readonly SessionManager _manager;
    private readonly LocalWebSocketServer _server = new(Phone.FreePort());

    public LocalSessionTests()
    {
        _manager = new SessionManager(DeviceIdentity.GenerateNew(), _trustStore);
        _server.ClientConnected += _manager.HandleNewConnectionAsync;
    }

    public Task InitializeAsync()
    {
        Clear();
        _server.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _manager.DisconnectActiveSession();
        await _server.StopAsync();
    }

    private async Task<Phone> StartPhoneAsync()
    {
        var phone = await Phone.ConnectAsync(_server.Port);
        await phone.StartAsync();
        return phone;
    }

    [Fact]
    public async Task Phone_gets_a_session_that_moves_the_mouse_answers_and_ends()
    {
        var ended = new TaskCompletionSource();
        _manager.SessionDeactivated += () => ended.TrySetResult();
        var phone = await StartPhoneAsync();
        Assert.True(_manager.HasActiveSession);
        Assert.Equal(phone.Identity.DeviceId, _trustStore.FindByFingerprint(phone.Identity.Fingerprint)?.DeviceId);

        await phone.SendAsync(new MouseMoveMessage(2, Phone.Now, 5, -3));
        await ExpectAsync(Mouse(5, -3, 0, 0x1));
        await phone.SendAsync(new PingMessage(3, Phone.Now, 7));
        Assert.Equal(7u, (await phone.ReceiveAsync<PongMessage>()).PingId);
        await phone.SendAsync(new HeartbeatMessage(4, Phone.Now));
        await phone.ReceiveAsync<HeartbeatMessage>();

        await phone.SendAsync(new SessionEndMessage(5, Phone.Now, 0));
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(await phone.IsClosedAsync());
    }

    [Fact]
    public async Task Remote_input_reaches_SendInput()
    {
        var phone = await StartPhoneAsync();
        await phone.SendAsync(new MouseButtonMessage(2, Phone.Now, MouseButton.Right, ButtonAction.Down, 2));
        await phone.SendAsync(new MouseWheelMessage(3, Phone.Now, 120, 0));
        await phone.SendAsync(new MouseWheelMessage(4, Phone.Now, 0, -120));
        await phone.SendAsync(new KeyEventMessage(5, Phone.Now, KeyAction.Down, 66, 0, 0, 0, 0));
        await phone.SendAsync(new KeyboardSettingsMessage(6, Phone.Now, KeyboardMode.Text, KeyboardLayout.Us, "kbd"));
        await phone.SendAsync(new KeyEventMessage(7, Phone.Now, KeyAction.Down, 29, 0, 'a', 0x1000, 0));
        await phone.SendAsync(new ReleaseAllMessage(8, Phone.Now));

        await ExpectAsync(Mouse(0, 0, 0, 0x8), Mouse(0, 0, 120, 0x800), Mouse(0, 0, -120, 0x1000),
            Key(0x0D, 0, 0), Key(0, 'a', 4),
            Mouse(0, 0, 0, 0x10), Key(0x0D, 0, 2), Key(0, 'a', 6));
    }

    [Fact]
    public async Task InputState_releases_what_is_no_longer_held_and_presses_what_is()
    {
        var phone = await StartPhoneAsync();
        await phone.SendAsync(new MouseButtonMessage(2, Phone.Now, MouseButton.Left, ButtonAction.Down, 1));
        await phone.SendAsync(new KeyEventMessage(3, Phone.Now, KeyAction.Down, 59, 0, 0, 1, 0));
        await phone.SendAsync(new InputStateMessage(4, Phone.Now, 0b10, [59, 113], 0x1001));

        await ExpectAsync(Mouse(0, 0, 0, 0x2), Key(0xA0, 0, 0),
            Mouse(0, 0, 0, 0x4), Mouse(0, 0, 0, 0x8), Key(0xA2, 0, 0));
    }

    [Fact]
    public async Task Heartbeat_timeout_ends_the_session_and_releases_held_input()
    {
        var phone = await StartPhoneAsync();
        await phone.SendAsync(new MouseButtonMessage(2, Phone.Now, MouseButton.Left, ButtonAction.Down, 1));

        Assert.True(await phone.IsClosedAsync());
        Assert.False(_manager.HasActiveSession);
        await ExpectAsync(Mouse(0, 0, 0, 0x2), Mouse(0, 0, 0, 0x4));
    }

    [Fact]
    public async Task Second_phone_is_refused_while_one_is_active_and_the_user_can_disconnect_it()
    {
        var activations = 0;
        _manager.SessionActivated += _ => activations++;
        var first = await StartPhoneAsync();
        var second = await Phone.ConnectAsync(_server.Port);
        Assert.True(await second.IsClosedAsync());

        _manager.DisconnectActiveSession();
        Assert.True(await first.IsClosedAsync());
        Assert.False(_manager.HasActiveSession);

        // A phone that gives the trusted phone's fingerprint with a key of its own gets no session.
        var impostor = await Phone.ConnectAsync(_server.Port);
        await impostor.Channel.ReceiveAsync(Phone.Timeout);
        await impostor.Channel.SendAsync(ProtocolCodec.Encode(new SessionResponseMessage(0, Phone.Now, first.Identity.DeviceId,
            impostor.Identity.ExportPublicKeyForEcdh(), first.Identity.Fingerprint, 1, CryptoSession.GenerateNonce())), Phone.Timeout);
        Assert.True(await impostor.IsClosedAsync());
        Assert.Equal(1, activations);
    }

    [Fact]
    public async Task Host_ping_and_TransportInfo_update_the_latency()
    {
        var phone = await StartPhoneAsync();
        var session = _manager.ActiveSession!;
        await session.SendPingAsync(Phone.Timeout);
        var ping = await phone.ReceiveAsync<PingMessage>();
        await Task.Delay(30);
        await phone.SendAsync(new PongMessage(2, Phone.Now, ping.PingId, Phone.Now));
        await Phone.Eventually(() => session.LastRttMs >= 30);

        await phone.SendAsync(new TransportInfoMessage(3, Phone.Now, TransportMode.Local, 7));
        await Phone.Eventually(() => session.LastRttMs == 7);
    }

    [Fact]
    public async Task Bad_upgrade_is_answered_400_and_LAN_addresses_leave_out_loopback()
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, _server.Port);
        await tcp.GetStream().WriteAsync("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"u8.ToArray());
        Assert.Equal("HTTP/1.1 400 Bad Request", await new StreamReader(tcp.GetStream()).ReadLineAsync());

        Assert.DoesNotContain(LocalWebSocketServer.GetLanIpv4Addresses(), ip => ip.StartsWith("127."));
    }

    [Fact]
    public async Task Mdns_announces_port_id_and_fingerprint_to_its_target()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var advertiser = new MdnsAdvertiser(8765, "device-1", "abcd", "My PC",
            target: (IPEndPoint)listener.Client.LocalEndPoint!);
        advertiser.Start();

        var packet = (await listener.ReceiveAsync(Phone.Timeout)).Buffer;
        Assert.Equal([0, 0, 0, 3], packet[4..8]); // no question, 3 answers
        var at = 12;
        var rdata = new List<byte[]>(); // each answer's rdata, as long as its rdlength says
        for (var i = 0; i < 3; i++)
        {
            while (packet[at] != 0) at += packet[at] + 1;
            var length = packet[at + 9] << 8 | packet[at + 10];
            at += 11;
            rdata.Add(packet[at..(at += length)]);
        }
        Assert.Equal(packet.Length, at);
        byte[] host = [5, .. "My-PC"u8, 5, .. "local"u8, 0];
        Assert.Equal([.. host[..^1], 14, .. "_internetmouse"u8, 4, .. "_tcp"u8, 5, .. "local"u8, 0], rdata[0]); // PTR
        Assert.Equal([0, 0, 0, 0, 0x22, 0x3D, .. host], rdata[1]); // SRV: priority, weight, port, target
        Assert.Equal("id=device-1&fp=abcd&pv=1&port=8765", Encoding.UTF8.GetString(rdata[2][1..]));
    }

    [DllImport("libc.so.6")]
    private static extern int kill(int pid, int signal);

    [Fact]
    public async Task Program_starts_with_its_settings_serves_a_phone_and_stops_on_ctrl_c()
    {
        var vps = VpsServerApp.Create(["--urls", "http://127.0.0.1:0"]);
        await vps.StartAsync();
        using var mdns = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var dataDir = Directory.CreateTempSubdirectory().FullName;
        var port = Phone.FreePort();
        var inputLog = Path.GetTempFileName();
        var deviceIds = new List<string>();

        for (var run = 0; run < 2; run++) // the second run restores the identity that the first saved
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "InternetMouse.App.dll"), "--port", $"{port}",
                         "--data-dir", dataDir, "--mdns-target", $"{mdns.Client.LocalEndPoint}", "--vps-url", vps.Urls.Single() })
                start.ArgumentList.Add(arg);
            start.Environment["INTERNETMOUSE_SENDINPUT_LOG"] = inputLog;
            using var program = Process.Start(start)!;
            async Task<string> LineAfter(string prefix)
            {
                while (await program.StandardOutput.ReadLineAsync(Phone.Timeout) is { } line)
                    if (line.StartsWith(prefix)) return line[prefix.Length..];
                throw new EndOfStreamException(prefix);
            }

            Assert.Matches("^[0-9]{8} ", await LineAfter("Pairing code: "));
            deviceIds.Add(await LineAfter("Device id: "));
            await LineAfter("Running");
            Assert.Contains($"port={port}", Encoding.UTF8.GetString((await mdns.ReceiveAsync(Phone.Timeout)).Buffer));
            if (run == 1)
            {
                var phone = await Phone.ConnectAsync(port);
                await phone.StartAsync();
                await phone.SendAsync(new MouseMoveMessage(2, Phone.Now, 1, 2));
                await Phone.Eventually(() => File.ReadAllText(inputLog).Contains(Mouse(1, 2, 0, 0x1)));
            }

            kill(program.Id, 2); // SIGINT, as Ctrl+C
            await program.WaitForExitAsync(Phone.Timeout);
            Assert.Equal(0, program.ExitCode);
        }

        Assert.Equal(deviceIds[0], deviceIds[1]);
        await vps.StopAsync();
    }
}
