using System.Net.WebSockets;
using InternetMouse.Protocol;

namespace InternetMouse.Core.Network;

/// <summary>Helpers for sending/receiving protocol messages over a WebSocket.</summary>
public static class WebSocketHelper
{
    /// <summary>Send a single encoded frame (plain or encrypted).</summary>
    public static async Task SendAsync(WebSocket ws, byte[] data, CancellationToken ct)
    {
        if (ws.State != WebSocketState.Open)
            return;

        await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, endOfMessage: true, ct);
    }

    /// <summary>Receive one binary WebSocket message (may span multiple frames).</summary>
    public static async Task<byte[]?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();

        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;

            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return ms.ToArray();
    }

    /// <summary>Plaintext message send (pairing handshake).</summary>
    public static async Task SendPlaintextMessageAsync(
        ISessionChannel channel,
        ProtocolMessage message,
        CancellationToken ct)
    {
        byte[] payload = ProtocolCodec.Encode(message);
        await channel.SendAsync(payload, ct);
    }

    public static async Task SendPlaintextMessageAsync(
        WebSocket ws,
        ProtocolMessage message,
        CancellationToken ct) =>
        await SendPlaintextMessageAsync(new WebSocketSessionChannel(ws), message, ct);

    /// <summary>Encrypted authenticated message after session is established.</summary>
    public static async Task SendEncryptedMessageAsync(
        WebSocket ws,
        CryptoSession session,
        ProtocolMessage message,
        CancellationToken ct)
    {
        byte[] payload = ProtocolCodec.Encode(message);
        byte[] frame = session.Encrypt(message.Type, payload);
        await SendAsync(ws, frame, ct);
    }
}
