namespace InternetMouse.Protocol;

/// <summary>
/// A message-oriented link that carries one session's frames (local WebSocket, VPS relay, WebRTC).
/// </summary>
public interface ISessionChannel
{
    Task SendAsync(byte[] data, CancellationToken ct);

    /// <summary>Returns the next whole frame, or null once the channel is closed.</summary>
    Task<byte[]?> ReceiveAsync(CancellationToken ct);

    void Close();
}
