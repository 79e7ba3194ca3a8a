using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace InternetMouse.Core.Network;

/// <summary>
/// Listens on all IPv4 interfaces so phones and emulators can reach the PC.
/// Performs a real WebSocket upgrade (RFC 6455) before handing off binary frames.
/// </summary>
public sealed class LocalWebSocketServer : IAsyncDisposable
{
    private readonly int _port;
    private readonly ILogger? _logger;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptTask;

    /// <summary>Host handler receives an already-upgraded WebSocket (binary mode).</summary>
    public event Func<WebSocket, CancellationToken, Task>? ClientConnected;

    /// <summary>The address we bound to (always 0.0.0.0 for universal client access).</summary>
    public string BoundAddress { get; private set; } = "0.0.0.0";
    public int Port => _port;
    public bool IsRunning => _listener is not null;

    public LocalWebSocketServer(int port = 8765, ILogger? logger = null)
    {
        _port = port;
        _logger = logger;
    }

    public void Start()
    {
        if (IsRunning)
            return;

        // Bind to ALL interfaces: phone 192.168.x.x, emulator 10.0.2.2, USB reverse, etc.
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Server.SetSocketOption(
            SocketOptionLevel.Socket,
            SocketOptionName.ReuseAddress,
            true);
        _listener.Start();
        BoundAddress = "0.0.0.0";

        _cts = new CancellationTokenSource();
        _acceptTask = AcceptLoopAsync(_cts.Token);

        var ips = string.Join(", ", GetLanIpv4Addresses());
        _logger?.LogInformation(
            "WebSocket server started on 0.0.0.0:{Port} (LAN IPs: {Ips})",
            _port,
            string.IsNullOrEmpty(ips) ? "none" : ips);
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        try
        {
            _listener?.Stop();
        }
        catch
        {
            // ignored
        }

        if (_acceptTask is not null)
        {
            try
            {
                await _acceptTask;
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
        }

        _listener = null;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Accept failed");
                continue;
            }

            _ = HandleTcpClientAsync(client, ct);
        }
    }

    private async Task HandleTcpClientAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            using (client)
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();

                if (!await PerformWebSocketHandshakeAsync(stream, ct))
                {
                    _logger?.LogWarning("WebSocket handshake rejected from {Remote}", client.Client.RemoteEndPoint);
                    return;
                }

                using WebSocket ws = WebSocket.CreateFromStream(
                    stream,
                    isServer: true,
                    subProtocol: null,
                    keepAliveInterval: TimeSpan.FromSeconds(30));

                _logger?.LogInformation("WebSocket client connected from {Remote}", client.Client.RemoteEndPoint);

                if (ClientConnected is not null)
                    await ClientConnected(ws, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Client handler error");
        }
    }

    /// <summary>
    /// Reads HTTP upgrade request, validates RFC 6455 headers, writes 101 response.
    /// </summary>
    private static async Task<bool> PerformWebSocketHandshakeAsync(NetworkStream stream, CancellationToken ct)
    {
        byte[] headerBytes = await ReadHttpHeadersAsync(stream, ct);
        if (headerBytes.Length == 0)
            return false;

        string request = Encoding.ASCII.GetString(headerBytes);
        string[] lines = request.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

        if (lines.Length == 0 || !lines[0].StartsWith("GET ", StringComparison.Ordinal))
            return false;

        string? key = null;
        string? upgrade = null;
        string? connection = null;

        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            string name = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();

            if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                key = value;
            else if (name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase))
                upgrade = value;
            else if (name.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                connection = value;
        }

        if (key is null ||
            !string.Equals(upgrade, "websocket", StringComparison.OrdinalIgnoreCase) ||
            connection is null ||
            connection.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) < 0)
        {
            byte[] bad = Encoding.ASCII.GetBytes(
                "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(bad, ct);
            return false;
        }

        const string guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        byte[] hash = SHA1.HashData(Encoding.ASCII.GetBytes(key + guid));
        string acceptKey = Convert.ToBase64String(hash);

        string response =
            "HTTP/1.1 101 Switching Protocols\r\n" +
            "Upgrade: websocket\r\n" +
            "Connection: Upgrade\r\n" +
            $"Sec-WebSocket-Accept: {acceptKey}\r\n" +
            "\r\n";

        await stream.WriteAsync(Encoding.ASCII.GetBytes(response), ct);
        await stream.FlushAsync(ct);
        return true;
    }

    private static async Task<byte[]> ReadHttpHeadersAsync(NetworkStream stream, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        byte[] buffer = new byte[1];
        const int maxHeaders = 8192;
        int matched = 0;
        byte[] end = { (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' };

        while (ms.Length < maxHeaders)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(0, 1), ct);
            if (n == 0)
                break;
            ms.WriteByte(buffer[0]);

            if (buffer[0] == end[matched])
            {
                matched++;
                if (matched == 4)
                    return ms.ToArray();
            }
            else
            {
                matched = buffer[0] == end[0] ? 1 : 0;
            }
        }

        return Array.Empty<byte>();
    }

    /// <summary>Lists the non-loopback, non-link-local IPv4 addresses for setup UI.</summary>
    public static IReadOnlyList<string> GetLanIpv4Addresses()
    {
        var list = new List<string>();
        foreach (System.Net.NetworkInformation.NetworkInterface ni in
                 System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                continue;
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                continue;

            foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ua in
                     ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                string ip = ua.Address.ToString();
                if (ip.StartsWith("127.") || ip.StartsWith("169.254."))
                    continue;
                if (ip.StartsWith("54.") && ua.IPv4Mask?.ToString() == "0.0.0.0")
                    continue;

                list.Add(ip);
            }
        }

        return list.Distinct().ToList();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
