/*
 * Keeps an outbound WebSocket open to a relay server under this desktop's registered identity,
 * registering again and reconnecting with exponential backoff whenever it drops. Incoming binary
 * frames and RELAY_DATA messages carry session bytes for the single active phone, while JSON
 * messages carry session requests, WebRTC signaling, pairing results and close notices. A
 * SESSION_REQUEST creates a RelayBridge whose outgoing path wraps bytes in relay frames and hands
 * it to SessionManager as a new connection, and the receive loop pushes incoming bytes into that
 * bridge. A WEBRTC_OFFER from the active peer can switch the bridge's outgoing path to a direct
 * WebRTC channel, which switches back to the relay if the channel closes. All socket writes share
 * one semaphore, and the current socket is swapped under a lock.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Threading.Channels;
using System.Text;
using System.Text.Json;
using InternetMouse.Core.Security;
using InternetMouse.Core.Session;
using InternetMouse.Protocol;
using Microsoft.Extensions.Logging;

namespace InternetMouse.Core.Network;

/// <summary>
/// Runs an outbound WebSocket to the VPS relay so phones can connect when
/// the desktop is NOT on the same LAN as the phone. The existing
/// SessionManager is reused unchanged — a RelayBridge adapts VPS WebSocket
/// messages to the same channel contract as TCP/BLE.
/// 
/// Protocol Layers:
/// - Binary (opcode=1): RELAY_DATA for relayed encrypted frames
/// - JSON: SESSION_REQUEST, WEBRTC_OFFER/ICE, SESSION_CLOSED for signaling
/// 
/// WebRTC P2P upgrade after relay establishment.
/// </summary>
public sealed class VpsRelayService : IAsyncDisposable
{
    // Shared socket options: disable Nagle's algorithm so each small frame is
    // emitted immediately instead of being coalesced. Without NoDelay the
    // kernel's Nagle/delayed-ACK interaction stalls small writes by tens of
    // milliseconds, which shows up as visible mouse lag on the phone.
    private static readonly HttpMessageInvoker NoDelayInvoker = new(new SocketsHttpHandler
    {
        ConnectCallback = static async (context, ct) =>
        {
            // Builds each TCP socket here so NoDelay is set before connecting; the handler only
            // uses the stream returned below.
            var socket = new System.Net.Sockets.Socket(
                System.Net.Sockets.SocketType.Stream,
                System.Net.Sockets.ProtocolType.Tcp)
            {
                NoDelay = true
            };
            try
            {
                await socket.ConnectAsync(context.DnsEndPoint, ct).ConfigureAwait(false);
                // ownsSocket: true means disposing the stream also closes the socket, so the
                // handler's stream lifetime governs the socket.
                return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                // A failed or cancelled connect never reaches the stream wrapper, so the socket is
                // released here before the exception is rethrown.
                socket.Dispose();
                throw;
            }
        }
    });

    private readonly VpsSettings _settings;
    private readonly VpsApiClient _api;
    private readonly DeviceIdentity _identity;
    private readonly SessionManager _sessionManager;
    private readonly DpapiTrustStore _trustStore;
    private readonly ILogger<VpsRelayService>? _logger;

    private ClientWebSocket? _webSocket;
    /// <summary>
    /// Held only while reading or swapping _webSocket, never across an await, so a sender picks up
    /// either the current socket or null.
    /// </summary>
    private readonly object _sendLock = new();
    /// <summary>
    /// Allows one SendAsync at a time on the socket; both JSON text sends and binary relay frames
    /// wait on it.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private CancellationTokenSource? _cts;
    private RelayBridge? _activeBridge;
    private string? _activePeerId;
    private VpsRegistration? _registration;

    // Active WebRTC peer (null unless in upgraded P2P mode)
    private WebRtcPeer? _webRtcPeer;
    /// <summary>
    /// 0 = free, 1 = a relay session is running; set by CompareExchange so a second SESSION_REQUEST
    /// during a session is dropped.
    /// </summary>
    private int _relaySessionBusy;

    /// Relay binary frame: [opcode=1][36-byte deviceId][data]
    private const byte RelayOpcode = 1;
    private const int DeviceIdLen = 36;
    /// <summary>
    /// 1 + 36 = 37 bytes before the payload, so a 100-byte payload travels in a 137-byte frame.
    /// </summary>
    private const int RelayHeaderLen = 1 + DeviceIdLen; // opcode + deviceId

    /// Timeout for WebRTC negotiation before falling back to relay.
    private const int WebRtcNegotiationTimeoutSeconds = 15;

    public bool IsConnected { get; private set; }
    /// <summary>
    /// Null until the first registration succeeds.
    /// </summary>
    public string? ServerDeviceId => _registration?.ServerDeviceId;

    /// <summary>Human-readable pipeline state, e.g. "offline", "conectando…", "id abc123…", "sessão ativa".</summary>
    public string Activity { get; private set; } = "";
    /// <summary>
    /// Rebuilt by PublishStatus from IsConnected and Activity each time either changes.
    /// </summary>
    public string Status { get; private set; } = "VPS offline";

    /// <summary>
    /// Arguments are the source tag "VPS" and the full status text.
    /// </summary>
    public event Action<string, string>? StatusChanged;

    /// <summary>Fired when a phone completes pairing via VPS.</summary>
    public event Action<TrustedDevice>? PhonePaired;

    public VpsRelayService(
        VpsSettings settings,
        VpsApiClient api,
        DeviceIdentity identity,
        SessionManager sessionManager,
        DpapiTrustStore trustStore,
        ILogger<VpsRelayService>? logger = null)
    {
        _settings = settings;
        _api = api;
        _identity = identity;
        _sessionManager = sessionManager;
        _trustStore = trustStore;
        _logger = logger;
    }

    /// <summary>
    /// Returns at once; the reconnect loop runs on the thread pool until the linked token is
    /// cancelled.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        if (!_settings.Enabled)
        {
            return Task.CompletedTask;
        }

        // A call while the loop is running is ignored; after StopAsync sets _cts to null, a later
        // call starts a fresh loop.
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        // Linked so either the caller's token or StopAsync's Cancel stops the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = Task.Run(() => RunWithReconnectAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        try
        {
            // Cancelling first makes the reconnect loop exit rather than reconnect when the socket
            // below is closed.
            _cts?.Cancel();
        }
        catch
        {
        }

        ClientWebSocket? ws;
        lock (_sendLock)
        {
            // Detaching the socket under the lock means the loop's cleanup and any later send see
            // null instead of this instance.
            ws = _webSocket;
            _webSocket = null;
        }

        if (ws != null)
        {
            try
            {
                // Uses CancellationToken.None because the service token was just cancelled and
                // would cut the close handshake short.
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "stop", CancellationToken.None);
            }
            catch
            {
            }

            try
            {
                ws.Dispose();
            }
            catch
            {
            }
        }

        try
        {
            _cts?.Dispose();
        }
        catch
        {
        }

        _cts = null;
        SetConnected(false, "desconectado");
    }

    /// <summary>
    /// Each pass registers again, connects with the returned access token and stays in the receive
    /// loop until it closes or throws. Waits between passes double from 1 s up to a 15 s cap: 1, 2,
    /// 4, 8, 15, 15 s.
    /// </summary>
    private async Task RunWithReconnectAsync(CancellationToken ct)
    {
        var delayMs = 1000;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                SetConnected(false, "registrando…");

                // Registration runs on every attempt, so each connection uses a freshly issued
                // access token in its URL.
                _registration = await _api.RegisterAsync(_identity, ct);

                var ws = new ClientWebSocket();
                await ws.ConnectAsync(new Uri(_settings.WsDeviceUrl(_registration.AccessToken)), NoDelayInvoker, ct);
                lock (_sendLock)
                {
                    // Disposes any socket still stored from an earlier pass before the new one
                    // takes its place.
                    _webSocket?.Dispose();
                    _webSocket = ws;
                }

                // Shows the first eight characters of the id, or all of it when shorter; "abc"
                // stays "abc".
                var idShort = _registration.ServerDeviceId[..Math.Min(8, _registration.ServerDeviceId.Length)];
                SetConnected(true, $"id {idShort}…");
                // Resetting the backoff after a successful connect means a drop following a
                // working connection waits only 1 s.
                delayMs = 1000;

                await ReceiveLoopAsync(ws, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the service token ends the loop; any other exception,
                // including a cancellation from elsewhere, leads to a retry.
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "VPS websocket disconnected; reconnecting");
                SetConnected(false, $"reconectando… ({ex.Message})");
            }
            finally
            {
                // Clearing the socket makes SendJsonAsync and SendRelayDataAsync drop their writes
                // until the next connection.
                lock (_sendLock)
                {
                    try
                    {
                        _webSocket?.Dispose();
                    }
                    catch
                    {
                    }

                    _webSocket = null;
                }

                if (!ct.IsCancellationRequested)
                {
                    // Keeps the detailed "reconectando… (message)" text set by the catch block
                    // instead of replacing it with the bare form.
                    SetConnected(false, Activity.StartsWith("reconectando", StringComparison.OrdinalIgnoreCase) ? Activity : "reconectando…");
                }
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                await Task.Delay(delayMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Example: after waits of 8 s then 16 s the cap applies, so the wait is 15 s.
            delayMs = Math.Min(delayMs * 2, 15000);
        }
    }

    /// <summary>
    /// Registers on demand when the reconnect loop has not yet done so; returns null when disabled
    /// or on any failure, with the reason written to Activity.
    /// </summary>
    public async Task<VpsPairingCreated?> CreatePairingAsync(CancellationToken ct = default)
    {
        if (!_settings.Enabled)
        {
            return null;
        }

        try
        {
            if (_registration == null)
            {
                _registration = await _api.RegisterAsync(_identity, ct);
            }

            var pairing = await _api.CreatePairingAsync(_registration.AccessToken, ct);
            SetActivity("QR pronto — aguardando scan do celular");
            return pairing;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "VPS create pairing failed");
            SetActivity($"falha ao criar QR: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reassembles fragmented messages into a per-message MemoryStream in 16 KB reads and handles
    /// each message before reading the next. A Close frame ends the loop normally, and exceptions
    /// go to the reconnect loop.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];

        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;

            do
            {
                result = await ws.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                // Appends only result.Count bytes, since a read can fill the buffer partly.
                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // Use the buffer only (no .ToArray() copy of the whole message).
            var rawLength = (int)ms.Length;

            // GetBuffer can return an array longer than the data, so the real length travels with
            // it.
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                // Binary message → RELAY_DATA (opcode=1)
                HandleBinaryMessage(ms.GetBuffer(), rawLength);
            }
            else
            {
                // JSON message → signaling
                var text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, rawLength);
                // A parse failure or a missing "type" throws out of the receive loop, which the
                // reconnect loop then handles.
                await HandleJsonMessageAsync(text, ct);
            }
        }
    }

    /// <summary>
    /// Drops frames of 37 bytes or fewer (header with no payload), frames with another opcode,
    /// frames that arrive while no bridge exists, and frames from any sender other than the active
    /// peer.
    /// </summary>
    private void HandleBinaryMessage(byte[] data, int length)
    {
        if (length <= RelayHeaderLen)
        {
            return;
        }

        if (data[0] != RelayOpcode)
        {
            return;
        }

        var bridge = _activeBridge;
        if (bridge == null)
        {
            return;
        }

        // Extract device ID (36 bytes after opcode)
        var deviceIdBytes = new byte[DeviceIdLen];
        Buffer.BlockCopy(data, 1, deviceIdBytes, 0, DeviceIdLen);
        // TrimEnd removes the space padding that fills ids shorter than 36 characters, so a
        // 32-character id with 4 trailing spaces matches _activePeerId.
        var senderId = Encoding.ASCII.GetString(deviceIdBytes).TrimEnd();

        // Only process if from our active peer
        if (senderId != _activePeerId)
        {
            return;
        }

        // Extract payload (after header)
        var payloadLen = length - RelayHeaderLen;
        // The copy gives the bridge its own array, independent of the MemoryStream buffer that is
        // reused.
        var payload = new byte[payloadLen];
        Buffer.BlockCopy(data, RelayHeaderLen, payload, 0, payloadLen);

        bridge.PushIncoming(payload);
    }

    /// <summary>
    /// Dispatches on the "type" string; types not listed fall through without effect.
    /// </summary>
    private async Task HandleJsonMessageAsync(string text, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var type = root.GetProperty("type").GetString();
        var payload = root.TryGetProperty("payload", out var payloadEl) ? payloadEl : default;

        switch (type)
        {
            case "SESSION_REQUEST":
                // Phone requests a session. Server always sends `fromDeviceId` for
                // SESSION_REQUEST; keep `targetDeviceId` as a legacy fallback.
                var fromId = (payload.TryGetProperty("fromDeviceId", out var fromIdEl) ? fromIdEl.GetString() : null)
                    ?? payload.GetProperty("targetDeviceId").GetString();
                // Reached when the id field holds JSON null.
                if (fromId == null)
                {
                    break;
                }

                // Not awaited: the handshake needs phone data that this receive loop pushes into
                // the bridge, so awaiting here would stop that data from arriving.
                _ = StartRelaySessionAsync(fromId, ct);
                break;

            case "RELAY_DATA":
                // Text form of relay data with a base64 payload, filtered by the same sender check
                // as the binary frames.
                var relayFromId = payload.GetProperty("fromDeviceId").GetString();
                var relayPayload = payload.GetProperty("payload").GetString();
                if (relayFromId != _activePeerId || relayPayload == null)
                {
                    break;
                }

                var bridge = _activeBridge;
                if (bridge != null)
                {
                    var frame = Convert.FromBase64String(relayPayload);
                    bridge.PushIncoming(frame);
                }
                break;

            case "WEBRTC_OFFER":
                var offerFromId = payload.TryGetProperty("fromDeviceId", out var offerFromEl)
                    ? offerFromEl.GetString()
                    : null;
                var offerSdp = payload.TryGetProperty("sdp", out var offerSdpEl) ? offerSdpEl.GetString() : null;
                if (offerFromId == null || offerFromId != _activePeerId || offerSdp == null)
                {
                    break;
                }

                // Not awaited, so this loop keeps delivering the WEBRTC_ICE messages that the
                // negotiation waits on.
                _ = UpgradeToWebRtcAsync(offerFromId, offerSdp, ct);
                break;

            case "WEBRTC_ICE":
                // Candidates are routed to the peer created by the pending upgrade.
                HandleRemoteIceCandidate(payload);
                break;

            case "SESSION_CLOSED":
            case "DEVICE_OFFLINE":
                // Takes the id from deviceId, then from fromDeviceId; when neither is present the
                // active session is closed anyway, and when one is present but different, the
                // message is ignored.
                var closedDeviceId = payload.TryGetProperty("deviceId", out var devIdEl)
                    ? devIdEl.GetString()
                    : null;
                closedDeviceId ??= payload.TryGetProperty("fromDeviceId", out var fromEl)
                    ? fromEl.GetString()
                    : null;
                if (_activePeerId == null || (closedDeviceId != null && closedDeviceId != _activePeerId))
                {
                    break;
                }

                // Ends the session in SessionManager first, then closes the bridge that fed it.
                _sessionManager.DisconnectActiveSession();
                _activeBridge?.Close();
                break;

            case "PAIRING_COMPLETED":
                HandlePairingCompleted(payload);
                break;

            case "ERROR":
                _logger?.LogWarning("VPS error: {Payload}", payload.ToString());
                break;
        }
    }

    /// <summary>
    /// Needs an active bridge and a registration, and accepts one offer per session. Incoming
    /// WebRTC data feeds the same bridge as relay data, so only the outgoing path changes on
    /// success. On failure or timeout, the peer is disposed and the bridge stays on the relay.
    /// </summary>
    private async Task UpgradeToWebRtcAsync(string peerId, string offerSdp, CancellationToken ct)
    {
        var bridge = _activeBridge;
        if (bridge == null || _registration == null)
        {
            return;
        }

        // Avoid double negotiation if we already accepted an offer for this session.
        if (_webRtcPeer != null)
        {
            return;
        }

        var peer = new WebRtcPeer(
            (type, body) => SendWebRtcSignalingAsync(peerId, type, body),
            _logger);
        // Stored before the first await so a second offer arriving during negotiation returns at
        // the null check above.
        _webRtcPeer = peer;

        try
        {
            var iceServers = await _api.GetIceServersAsync(_registration.AccessToken, ct);

            peer.DataReceived += bridge.PushIncoming;
            // A closed data channel switches the bridge's outgoing path back to the relay.
            peer.Closed += () => FallBackToRelay(peerId);

            SetActivity("negociando WebRTC…");
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Negotiation gets at most 15 seconds, on top of the service token.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(WebRtcNegotiationTimeoutSeconds));

            var connected = await peer.AcceptOfferAsync(offerSdp, iceServers, timeoutCts.Token);
            if (!connected)
            {
                _logger?.LogWarning("WebRTC: negociação falhou, seguindo pelo relay");
                SetActivity("WebRTC falhou — seguindo pelo relay");
                await DisposeWebRtcAsync();
                return;
            }

            // The "webrtc" name is what FallBackToRelay checks before switching back.
            bridge.SwitchTo(data => peer.SendAsync(data), "webrtc");
            SetActivity($"sessão P2P (WebRTC {peer.SelectedRoute})");
            _logger?.LogInformation("WebRTC: sessão migrada para P2P ({Route})", peer.SelectedRoute);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "WebRTC: upgrade abortado");
            SetActivity("WebRTC indisponível — seguindo pelo relay");
            await DisposeWebRtcAsync();
        }
    }

    /// <summary>
    /// Acts only while the bridge is on "webrtc". The peer stays in _webRtcPeer, so no further
    /// offer is accepted until the session ends and the finally block disposes it.
    /// </summary>
    private void FallBackToRelay(string peerId)
    {
        var bridge = _activeBridge;
        if (bridge == null || bridge.TransportName != "webrtc")
        {
            return;
        }

        bridge.SwitchTo(data => SendRelayDataAsync(peerId, data), "relay");
        SetActivity("WebRTC caiu — voltou para o relay");
        _logger?.LogWarning("WebRTC: canal caiu, voltando para o relay");
    }

    private async Task DisposeWebRtcAsync()
    {
        var peer = _webRtcPeer;
        // Cleared before the await so concurrent handlers see no peer while disposal runs.
        _webRtcPeer = null;
        if (peer != null)
        {
            await peer.DisposeAsync();
        }
    }

    /// <summary>
    /// Ignores candidates when no peer exists, when they come from a sender other than the active
    /// peer, or when they are empty. A missing or non-ushort sdpMLineIndex becomes 0.
    /// </summary>
    private void HandleRemoteIceCandidate(JsonElement payload)
    {
        var peer = _webRtcPeer;
        if (peer == null)
        {
            return;
        }

        var iceFromId = payload.TryGetProperty("fromDeviceId", out var fromEl) ? fromEl.GetString() : null;
        if (iceFromId != _activePeerId)
        {
            return;
        }

        var candidate = payload.TryGetProperty("candidate", out var candEl) ? candEl.GetString() : null;
        if (string.IsNullOrEmpty(candidate))
        {
            return;
        }

        var sdpMid = payload.TryGetProperty("sdpMid", out var midEl) ? midEl.GetString() : null;
        ushort mLineIndex = payload.TryGetProperty("sdpMLineIndex", out var mlEl) && mlEl.TryGetUInt16(out var ml)
            ? ml
            : (ushort)0;

        peer.AddRemoteIceCandidate(candidate, sdpMid, mLineIndex);
    }

    /// <summary>
    /// For WEBRTC_ICE, the body is JSON holding the candidate fields and is repacked with
    /// targetDeviceId; any other type treats the body as SDP and sends it as sdp.
    /// </summary>
    private Task SendWebRtcSignalingAsync(string targetDeviceId, string type, string body)
    {
        if (type == "WEBRTC_ICE")
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return SendJsonAsync(new
            {
                type,
                payload = new
                {
                    targetDeviceId,
                    candidate = root.TryGetProperty("candidate", out var c) ? c.GetString() : null,
                    sdpMid = root.TryGetProperty("sdpMid", out var m) ? m.GetString() : null,
                    sdpMLineIndex = root.TryGetProperty("sdpMLineIndex", out var l) && l.TryGetUInt16(out var li)
                        ? li
                        : (ushort)0
                }
            });
        }

        return SendJsonAsync(new
        {
            type,
            payload = new { targetDeviceId, sdp = body }
        });
    }

    /// <summary>
    /// Writes are dropped without error while no open socket exists. Serialization happens before
    /// the gate so the semaphore is held only for the send itself.
    /// </summary>
    private async Task SendJsonAsync(object envelope)
    {
        ClientWebSocket? ws;
        lock (_sendLock)
        {
            ws = _webSocket;
        }

        if (ws?.State != WebSocketState.Open)
        {
            return;
        }

        var json = JsonSerializer.Serialize(envelope);
        var bytes = Encoding.UTF8.GetBytes(json);
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // CancellationToken.None keeps the send independent of the service token once it has
            // started.
            await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// phoneDeviceId, phoneFingerprint and a base64 phonePublicKey are required, and
    /// phoneDisplayName defaults to "Android". Any failure is logged, the device is neither stored
    /// nor announced, and Activity still reads "pareamento concluído".
    /// </summary>
    private void HandlePairingCompleted(JsonElement payload)
    {
        try
        {
            var deviceId = payload.GetProperty("phoneDeviceId").GetString() ?? "";
            var fingerprint = payload.GetProperty("phoneFingerprint").GetString() ?? "";
            var displayName = payload.TryGetProperty("phoneDisplayName", out var nameEl)
                ? nameEl.GetString() ?? "Android"
                : "Android";
            var publicKeyBase64 = payload.GetProperty("phonePublicKey").GetString() ?? "";
            var publicKey = Convert.FromBase64String(publicKeyBase64);

            var device = new TrustedDevice
            {
                DeviceId = deviceId,
                DisplayName = displayName,
                Fingerprint = fingerprint,
                PublicKey = publicKey,
                PairedAt = DateTime.UtcNow
            };

            // Stored before the event fires so handlers find the device already in the trust
            // store.
            _trustStore.AddDevice(device);
            SetActivity($"celular vinculado: {displayName}");
            PhonePaired?.Invoke(device);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to process PAIRING_COMPLETED");
            SetActivity("pareamento concluído");
        }
    }

    /// <summary>
    /// Sets the active peer and bridge before the handshake so incoming frames can be routed to it.
    /// The finally block disposes WebRTC, closes the bridge and clears the peer before releasing
    /// the busy flag, so a new request cannot start during cleanup.
    /// </summary>
    private async Task StartRelaySessionAsync(string phoneDeviceId, CancellationToken ct)
    {
        // Only one relay session at a time
        if (Interlocked.CompareExchange(ref _relaySessionBusy, 1, 0) != 0)
        {
            return;
        }

        // Declines when SessionManager already holds a session, even one started over another
        // transport.
        if (_sessionManager.HasActiveSession)
        {
            // Released right away because nothing was started.
            Interlocked.Exchange(ref _relaySessionBusy, 0);
            return;
        }

        _activePeerId = phoneDeviceId;
        _activeBridge = new RelayBridge(data => SendRelayDataAsync(phoneDeviceId, data), "relay");

        SetActivity("sessão relay — handshake…");
        try
        {
            SetActivity("sessão relay ativa");
            // 20s covers one slow phone retry; without a cap a half-broken phone
            // would leave a desktop listener open (a second phone then triggers
            // SESSION_BUSY and the whole pipeline feels hung).
            var result = await _sessionManager.HandleNewConnectionAsync(_activeBridge, ct, TimeSpan.FromSeconds(20));
            SetActivity(result ? "sessão encerrada" : "handshake falhou");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation that did not come from the service token is reported as the phone
            // missing the 20-second handshake limit.
            _logger?.LogWarning("Relay handshake timed out waiting for phone");
            SetActivity("handshake timeout — celular não respondeu");
            // The finally block still runs on this return.
            return;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Relay session failed");
            SetActivity($"erro sessão: {ex.Message}");
        }
        finally
        {
            await DisposeWebRtcAsync();
            _activeBridge?.Close();
            _activeBridge = null;
            _activePeerId = null;
            // Released last so the next SESSION_REQUEST sees a fully reset state.
            Interlocked.Exchange(ref _relaySessionBusy, 0);
        }
    }

    /// <summary>
    /// Frames are laid out as opcode, 36-byte id and payload: id "abc" is padded with 33 spaces,
    /// and 10 bytes of data become a 47-byte frame. Ids longer than 36 characters contribute only
    /// their first 36, and ASCII encoding turns non-ASCII characters into '?'.
    /// </summary>
    private async Task SendRelayDataAsync(string targetDeviceId, byte[] data)
    {
        ClientWebSocket? ws;
        lock (_sendLock)
        {
            ws = _webSocket;
        }

        // Data is dropped without error while no open socket exists.
        if (ws?.State != WebSocketState.Open)
        {
            return;
        }

        // Build relay frame: [opcode=1][36-byte deviceId][data]
        var frameLen = RelayHeaderLen + data.Length;
        var frame = new byte[frameLen];
        frame[0] = RelayOpcode;

        // Pad/truncate deviceId to 36 bytes
        var deviceIdPadded = targetDeviceId.PadRight(DeviceIdLen);
        Encoding.ASCII.GetBytes(deviceIdPadded, 0, DeviceIdLen, frame, 1);

        // Payload
        Buffer.BlockCopy(data, 0, frame, RelayHeaderLen, data.Length);

        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await ws.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Every call publishes status, even when neither the flag nor the text changes.
    /// </summary>
    private void SetConnected(bool connected, string? activity = null)
    {
        IsConnected = connected;
        // activity == null keeps the last pipeline message (used by cleanup paths
        // that only need to flip the connection flag).
        if (activity != null)
        {
            Activity = activity;
        }

        PublishStatus();
    }

    private void SetActivity(string activity)
    {
        Activity = activity;
        PublishStatus();
    }

    /// <summary>
    /// Produces "VPS online — id abc12345…" with an activity, or just "VPS offline" when Activity
    /// is blank. The event and log run on the caller's thread.
    /// </summary>
    private void PublishStatus()
    {
        var conn = IsConnected ? "online" : "offline";
        Status = string.IsNullOrWhiteSpace(Activity) ? $"VPS {conn}" : $"VPS {conn} — {Activity}";
        StatusChanged?.Invoke("VPS", Status);
        _logger?.LogInformation("VPS: {Status}", Status);
    }

    /// <summary>
    /// Like StopAsync, it cancels, detaches and closes the socket, and it also disposes the send
    /// semaphore.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();

        ClientWebSocket? ws;
        lock (_sendLock)
        {
            ws = _webSocket;
            _webSocket = null;
        }

        if (ws != null)
        {
            try
            {
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None);
            }
            catch
            {
            }

            ws.Dispose();
        }

        _cts?.Dispose();
        _sendGate.Dispose();
    }
}
