using System.Threading.Channels;
using InternetMouse.Protocol;

namespace InternetMouse.Core.Network;

/// <summary>
/// Replaceable session link. VPS host may switch WebSocket ↔ SCTP while keeping the same
/// application-level crypto session (message-oriented API).
/// </summary>
public sealed class RelayBridge : ISessionChannel
{
    private readonly Channel<byte[]> _incoming = Channel.CreateUnbounded<byte[]>();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly object _sendLock = new();
    private Func<byte[], Task> _send;

    public RelayBridge(Func<byte[], Task> send, string transportName = "relay")
    {
        _send = send;
        TransportName = transportName;
    }

    public string TransportName { get; private set; }

    public event Action<string>? TransportSwitched;

    public void SwitchTo(Func<byte[], Task> send, string transportName)
    {
        lock (_sendLock)
        {
            _send = send;
            TransportName = transportName;
        }

        TransportSwitched?.Invoke(transportName);
    }

    public async Task SendAsync(byte[] data, CancellationToken ct)
    {
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Func<byte[], Task> sendFunc;
            lock (_sendLock)
            {
                sendFunc = _send;
            }

            await sendFunc(data).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public async Task<byte[]?> ReceiveAsync(CancellationToken ct)
    {
        try
        {
            return await _incoming.Reader.ReadAsync(ct);
        }
        catch (ChannelClosedException)
        {
            return null;
        }
    }

    public void PushIncoming(byte[] data) => _incoming.Writer.TryWrite(data);

    public void Close() => _incoming.Writer.TryComplete();
}
