using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using InternetMouse.Core.Network;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InternetMouse.Tests;

/// <summary>The phone's side of a session, played with the Protocol part over any channel.</summary>
sealed class Phone
{
    private CryptoSession? _crypto;

    public DeviceIdentity Identity { get; } = DeviceIdentity.GenerateNew();
    public ISessionChannel Channel { get; set; } = null!;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static CancellationToken Timeout => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    public static async Task<Phone> ConnectAsync(int port)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), Timeout);
        return new Phone { Channel = new WebSocketSessionChannel(ws) };
    }

    /// <summary>Answers the host's challenge, then sends SessionStart and reads SessionAccept.</summary>
    public async Task StartAsync()
    {
        var challenge = Assert.IsType<SessionChallengeMessage>(ProtocolCodec.Decode((await Channel.ReceiveAsync(Timeout))!));
        var nonce = CryptoSession.GenerateNonce();
        await Channel.SendAsync(ProtocolCodec.Encode(new SessionResponseMessage(0, Now, Identity.DeviceId,
            Identity.ExportPublicKeyForEcdh(), Identity.Fingerprint, ProtocolVersion.Current, nonce)), Timeout);
        _crypto = CryptoSession.DeriveSession(Identity, challenge.PublicKey, nonce, challenge.Nonce,
            CryptoSession.DeriveSessionId(nonce, challenge.Nonce));
        await SendAsync(new SessionStartMessage(1, Now, "test"));
        await ReceiveAsync<SessionAcceptMessage>();
    }

    public byte[] Seal(ProtocolMessage message) => _crypto!.Encrypt(message.Type, ProtocolCodec.Encode(message));

    public Task SendAsync(ProtocolMessage message) => Channel.SendAsync(Seal(message), Timeout);

    public async Task<T> ReceiveAsync<T>() where T : ProtocolMessage
    {
        var frame = await Channel.ReceiveAsync(Timeout) ?? throw new IOException("channel closed");
        return Assert.IsType<T>(ProtocolCodec.Decode(_crypto!.Decrypt(frame)!));
    }

    /// <summary>True once the host has closed the channel; false if a frame comes instead.</summary>
    public async Task<bool> IsClosedAsync()
    {
        try
        {
            return await Channel.ReceiveAsync(Timeout) is null;
        }
        catch (WebSocketException)
        {
            return true;
        }
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}

/// <summary>A phone on the VPS stand-in: registered, its relay socket open, its frames through a RelayBridge.</summary>
sealed class RelayPhone
{
    private readonly Channel<JsonObject> _signals = System.Threading.Channels.Channel.CreateUnbounded<JsonObject>();
    private string _pcId = "";

    public Phone Phone { get; } = new();
    public ClientWebSocket Socket { get; } = new();
    public RelayBridge Bridge { get; private set; } = null!;
    public string Token { get; private set; } = "";

    public static async Task<RelayPhone> ConnectAsync(string baseUrl, string pcId)
    {
        var phone = new RelayPhone { _pcId = pcId };
        var identity = phone.Phone.Identity;
        using var http = new HttpClient();
        var registration = await (await http.PostAsJsonAsync(baseUrl + "/devices/register", new
        {
            device_id = identity.DeviceId,
            platform = "android",
            public_key = Convert.ToBase64String(identity.PublicKeyBytes),
            fingerprint = identity.Fingerprint,
            name = "Pixel"
        })).Content.ReadFromJsonAsync<JsonObject>();
        phone.Token = registration!["access_token"]!.GetValue<string>();
        await phone.Socket.ConnectAsync(new Uri(baseUrl.Replace("http", "ws") + "/device?token=" + phone.Token), Phone.Timeout);
        phone.Bridge = new RelayBridge(phone.SendRelayAsync);
        phone.Phone.Channel = phone.Bridge;
        _ = phone.ReceiveLoopAsync();
        return phone;
    }

    /// <summary>[1][36-byte target id][data], as VpsRelayService frames it.</summary>
    public Task SendRelayAsync(byte[] data) =>
        Socket.SendAsync((byte[])[1, .. System.Text.Encoding.ASCII.GetBytes(_pcId.PadRight(36)), .. data],
            WebSocketMessageType.Binary, true, Phone.Timeout);

    public Task SendJsonAsync(string type, object payload) =>
        Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type, payload }), WebSocketMessageType.Text, true, Phone.Timeout);

    public async Task<JsonObject> ReceiveJsonAsync(string type)
    {
        while (true)
        {
            var message = await _signals.Reader.ReadAsync(Phone.Timeout);
            if (message["type"]!.GetValue<string>() == type) return message;
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var result = await Socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return;
            if (result.MessageType == WebSocketMessageType.Binary)
                Bridge.PushIncoming(buffer[37..result.Count]);
            else
                await _signals.Writer.WriteAsync(JsonNode.Parse(buffer.AsSpan(0, result.Count))!.AsObject());
        }
    }
}

/// <summary>The SendInput stand-in's record, in a file of this test run's own.</summary>
static class SendInputLog
{
    private static readonly string LogPath = Path.GetTempFileName();

    [ModuleInitializer]
    internal static void PointTheStandInHere() => setenv("INTERNETMOUSE_SENDINPUT_LOG", LogPath, 1);

    [DllImport("libc.so.6")]
    private static extern int setenv(string name, string value, int overwrite);

    public static void Clear() => File.WriteAllText(LogPath, "");

    public static string[] Lines() => File.ReadAllLines(LogPath);

    public static string Mouse(int dx, int dy, int data, int flags) => $"mouse dx={dx} dy={dy} data={data} flags=0x{flags:x}";

    public static string Key(int vk, int scan, int flags) => $"key vk=0x{vk:x} scan=0x{scan:x} flags=0x{flags:x}";

    /// <summary>Waits for the host's receive loop to inject, then compares the whole record.</summary>
    public static async Task ExpectAsync(params string[] lines)
    {
        for (var i = 0; i < 100 && Lines().Length < lines.Length; i++)
            await Task.Delay(50);
        Assert.Equal(lines, Lines());
    }
}
