using System.Net.WebSockets;
using InternetMouse.Protocol;

namespace InternetMouse.Core.Network;

/// <summary>Adapts a <see cref="WebSocket"/> to the replaceable <see cref="ISessionChannel"/>.</summary>
public sealed class WebSocketSessionChannel : ISessionChannel
{
    private readonly WebSocket _webSocket;
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public WebSocketSessionChannel(WebSocket webSocket)
    {
        _webSocket = webSocket;
    }

    public async Task SendAsync(byte[] data, CancellationToken ct)
    {
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await WebSocketHelper.SendAsync(_webSocket, data, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public Task<byte[]?> ReceiveAsync(CancellationToken ct) => WebSocketHelper.ReceiveAsync(_webSocket, ct);

    public void Close()
    {
        try
        {
            _webSocket.Abort();
        }
        catch
        {
            // ignored
        }
    }
}
