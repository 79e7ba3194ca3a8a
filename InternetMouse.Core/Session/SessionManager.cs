using System.Net.WebSockets;
using InternetMouse.Core.Network;
using InternetMouse.Core.Security;
using InternetMouse.Protocol;
using Microsoft.Extensions.Logging;

namespace InternetMouse.Core.Session;

public sealed class SessionManager
{
    private readonly DeviceIdentity _identity;
    private readonly DpapiTrustStore _trustStore;
    private readonly PairingCodeGenerator _pairingCode = new();
    private readonly ILogger? _logger;
    private RemoteSession? _activeSession;

    public DeviceIdentity Identity => _identity;
    public PairingCodeGenerator PairingCode => _pairingCode;
    public RemoteSession? ActiveSession => _activeSession;
    public bool HasActiveSession => _activeSession?.IsActive == true;
    public event Action<RemoteSession>? SessionActivated;
    public event Action? SessionDeactivated;

    public SessionManager(DeviceIdentity identity, DpapiTrustStore trustStore, ILogger? logger = null)
    {
        _identity = identity;
        _trustStore = trustStore;
        _logger = logger;
    }

    public Task<bool> HandleNewConnectionAsync(WebSocket ws, CancellationToken ct) =>
        HandleNewConnectionAsync(new WebSocketSessionChannel(ws), TransportMode.LocalTcp, ct, null);

    public Task<bool> HandleNewConnectionAsync(
        ISessionChannel channel, CancellationToken ct, TimeSpan? handshakeTimeout = null) =>
        HandleNewConnectionAsync(channel, TransportMode.LocalQuic, ct, handshakeTimeout);

    private async Task<bool> HandleNewConnectionAsync(
        ISessionChannel channel, TransportMode mode, CancellationToken ct, TimeSpan? handshakeTimeout)
    {
        if (HasActiveSession) return false;

        var nonce = CryptoSession.GenerateNonce(16);
        var challenge = new SessionChallengeMessage(
            0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            _identity.DeviceId, _identity.PublicKeyBytes,
            _identity.Fingerprint, ProtocolVersion.Current, nonce);

        var handshakeCts = handshakeTimeout.HasValue
            ? CancellationTokenSource.CreateLinkedTokenSource(ct)
            : null;

        try
        {
            if (handshakeCts is not null && handshakeTimeout is { } timeout)
                handshakeCts.CancelAfter(timeout);
            var handshakeCt = handshakeCts?.Token ?? ct;

            await WebSocketHelper.SendPlaintextMessageAsync(channel, challenge, handshakeCt);
            var respData = await channel.ReceiveAsync(handshakeCt);
            if (respData is null) return false;

            if (ProtocolCodec.Decode(respData) is not SessionResponseMessage response)
                return false;
            if (response.ProtocolVersion != ProtocolVersion.Current) return false;
            // The fingerprint must be the one of the key the session is derived from.
            if (!string.Equals(DeviceIdentity.ComputeFingerprint(response.PublicKey), response.Fingerprint,
                    StringComparison.OrdinalIgnoreCase)) return false;

            var knownDevice = _trustStore.FindByFingerprint(response.Fingerprint);
            if (knownDevice is null)
            {
                knownDevice = new TrustedDevice
                {
                    DeviceId = response.DeviceId,
                    DisplayName = "Android Phone",
                    Fingerprint = response.Fingerprint,
                    PublicKey = response.PublicKey,
                    PairedAt = DateTime.UtcNow,
                    LastConnectedAt = DateTime.UtcNow
                };
                _trustStore.AddDevice(knownDevice);
            }
            else
            {
                _trustStore.TouchLastConnected(knownDevice.DeviceId);
            }

            var sessionId = CryptoSession.DeriveSessionId(nonce, response.Nonce);
            var crypto = CryptoSession.DeriveSession(_identity, response.PublicKey,
                nonce, response.Nonce, sessionId);

            var session = new RemoteSession(_logger);
            session.BeginSession(channel, crypto, response.DeviceId, knownDevice.DisplayName, mode);
            session.SessionEnded += () =>
            {
                if (_activeSession == session) _activeSession = null;
                channel.Close();
                SessionDeactivated?.Invoke();
            };
            _activeSession = session;
            SessionActivated?.Invoke(session);
            await ReceiveLoopAsync(channel, session, ct);
            return true;
        }
        finally
        {
            handshakeCts?.Dispose();
        }
    }

    private async Task ReceiveLoopAsync(ISessionChannel channel, RemoteSession session, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var data = await channel.ReceiveAsync(ct);
                if (data is null) break;
                await session.HandleMessageAsync(data, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (System.Net.WebSockets.WebSocketException) { }
        catch (ObjectDisposedException) { }
        finally { session.EndSession("connection_closed"); session.Dispose(); }
    }

    public void DisconnectActiveSession() => _activeSession?.EndSession("user_disconnect");
}
