using InternetMouse.Core.Input;
using InternetMouse.Core.Network;
using InternetMouse.Core.Security;
using InternetMouse.Protocol;
using Microsoft.Extensions.Logging;

namespace InternetMouse.Core.Session;

public sealed class RemoteSession : IDisposable
{
    public string PhoneDeviceId { get; private set; } = "";
    public string PhoneName { get; private set; } = "";
    public DateTime StartedAt { get; private set; }
    public bool IsActive { get; private set; }
    public TransportMode Transport { get; private set; } = TransportMode.LocalTcp;
    public int LastRttMs { get; private set; }
    public event Action? SessionEnded;
    public event Action<int>? LatencyUpdated;

    private readonly HeartbeatWatchdog _watchdog;
    private readonly PressedStateTracker _inputState = new();
    private CryptoSession? _cryptoSession;
    private ISessionChannel? _channel;
    private readonly ILogger? _logger;
    private long _lastPingSent;
    private uint _pingCounter;

    public RemoteSession(ILogger? logger = null)
    {
        _logger = logger;
        _watchdog = new HeartbeatWatchdog(() =>
        {
            _logger?.LogWarning("Heartbeat timeout — releasing all inputs");
            _inputState.ReleaseAll();
            EndSession("heartbeat_timeout");
        });
    }

    public void BeginSession(ISessionChannel channel, CryptoSession crypto,
        string phoneDeviceId, string phoneName, TransportMode mode)
    {
        _channel = channel;
        _cryptoSession = crypto;
        PhoneDeviceId = phoneDeviceId;
        PhoneName = phoneName;
        StartedAt = DateTime.Now;
        IsActive = true;
        Transport = mode;
        var timeout = mode == TransportMode.LocalQuic ? 12000 : 2000;
        _watchdog.Start(timeout);
    }

    public async Task HandleMessageAsync(byte[] data, CancellationToken ct)
    {
        if (_cryptoSession is null || _channel is null) return;
        if (IsPlaintextHandshake(data))
        {
            await HandlePlaintextAsync(data, ct);
            return;
        }

        var plaintext = _cryptoSession.Decrypt(data);
        if (plaintext is null)
        {
            _logger?.LogWarning("Failed to decrypt message");
            return;
        }
        var message = ProtocolCodec.Decode(plaintext);
        await ProcessMessageAsync(message, ct);
    }

    private static bool IsPlaintextHandshake(byte[] data)
    {
        try
        {
            var type = ProtocolCodec.Decode(data).Type;
            return type is MessageType.SessionChallenge or MessageType.SessionResponse;
        }
        catch { return false; }
    }

    private async Task HandlePlaintextAsync(byte[] data, CancellationToken ct)
    {
        var message = ProtocolCodec.Decode(data);
        if (message is SessionStartMessage && _cryptoSession is not null && _channel is not null)
            await SendSessionAcceptAsync(ct);
    }

    private async Task ProcessMessageAsync(ProtocolMessage message, CancellationToken ct)
    {
        switch (message)
        {
            case SessionStartMessage:
                await SendSessionAcceptAsync(ct);
                break;
            case MouseMoveMessage move:
                SendInputInjector.MoveRelative(move.Dx, move.Dy);
                break;
            case MouseButtonMessage btn:
                _inputState.ApplyMouseButton(btn.Button, btn.Action);
                break;
            case MouseWheelMessage wheel:
                SendInputInjector.WheelVertical(wheel.VerticalDelta);
                SendInputInjector.WheelHorizontal(wheel.HorizontalDelta);
                break;
            case KeyEventMessage key:
                _inputState.ApplyKeyEvent(key);
                break;
            case KeyboardSettingsMessage kb:
                _inputState.ApplyKeyboardSettings(kb.Mode, kb.Layout);
                _logger?.LogInformation("Keyboard settings: mode={Mode} layout={Layout} device={Device}",
                    kb.Mode, kb.Layout, kb.DeviceLabel);
                break;
            case InputStateMessage state:
                _inputState.ApplyInputState(state);
                break;
            case ReleaseAllMessage:
                _inputState.ReleaseAll();
                break;
            case HeartbeatMessage:
                await SendHeartbeatAckAsync(ct);
                break;
            case PingMessage ping:
                await SendPongAsync(ping, ct);
                break;
            case PongMessage:
                // Phone PONG — RTT measured from our last ping
                if (_lastPingSent > 0)
                {
                    var phoneRtt = (int)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _lastPingSent);
                    if (phoneRtt > 0 && phoneRtt < 60000)
                    {
                        LastRttMs = phoneRtt;
                        LatencyUpdated?.Invoke(phoneRtt);
                    }
                }
                break;
            case TransportInfoMessage info:
                if (info.RttMs > 0)
                {
                    LastRttMs = info.RttMs;
                    LatencyUpdated?.Invoke(info.RttMs);
                }
                break;
            case SessionEndMessage:
                _inputState.ReleaseAll();
                EndSession("remote_end");
                break;
        }
    }

    private async Task SendSessionAcceptAsync(CancellationToken ct)
    {
        if (_cryptoSession is null || _channel is null) return;
        var accept = ProtocolCodec.Encode(new SessionAcceptMessage(
            SequenceNumber: 1,
            TimestampMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            WindowsAppVersion: ProtocolVersion.AppVersion,
            PcName: Environment.MachineName));
        var enc = _cryptoSession.Encrypt(MessageType.SessionAccept, accept);
        await _channel.SendAsync(enc, ct);
        IsActive = true;
        var timeout = Transport == TransportMode.LocalQuic ? 12000 : 2000;
        _watchdog.Start(timeout);
        _logger?.LogInformation("SESSION_ACCEPT sent ({Mode})", Transport);
    }

    private async Task SendHeartbeatAckAsync(CancellationToken ct)
    {
        if (_cryptoSession is null || _channel is null) return;
        var hb = ProtocolCodec.Encode(new HeartbeatMessage(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        var enc = _cryptoSession.Encrypt(MessageType.Heartbeat, hb);
        await _channel.SendAsync(enc, ct);
        _watchdog.RecordHeartbeat();
    }

    private async Task SendPongAsync(PingMessage ping, CancellationToken ct)
    {
        if (_cryptoSession is null || _channel is null) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var rtt = ping.TimestampMs > 0
            ? (int)(now - ping.TimestampMs)
            : _lastPingSent > 0 ? (int)(now - _lastPingSent) : 0;
        if (rtt > 0 && rtt < 60000)
        {
            LastRttMs = rtt;
            LatencyUpdated?.Invoke(rtt);
        }

        var pong = ProtocolCodec.Encode(new PongMessage(
            SequenceNumber: ping.SequenceNumber + 1,
            TimestampMs: now,
            PingId: ping.PingId,
            ServerTimestampMs: now));
        var enc = _cryptoSession.Encrypt(MessageType.Pong, pong);
        await _channel.SendAsync(enc, ct);
    }

    public async Task SendPingAsync(CancellationToken ct)
    {
        if (_cryptoSession is null || _channel is null || !IsActive) return;
        _lastPingSent = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var ping = ProtocolCodec.Encode(new PingMessage(
            ++_pingCounter, _lastPingSent, _pingCounter));
        var enc = _cryptoSession.Encrypt(MessageType.Ping, ping);
        await _channel.SendAsync(enc, ct);
    }

    public void EndSession(string reason)
    {
        if (!IsActive) return;
        IsActive = false;
        _watchdog.Stop();
        _inputState.ReleaseAll();
        _logger?.LogInformation("Session ended: {Reason}", reason);
        SessionEnded?.Invoke();
    }

    public void Dispose()
    {
        EndSession("dispose");
        _watchdog.Dispose();
        _cryptoSession?.Dispose();
    }
}
