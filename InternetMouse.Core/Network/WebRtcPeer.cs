/*
 * Answers a remote WebRTC offer with SIPSorcery and exposes the resulting "input" data channel as
 * a pipe for byte messages. The caller supplies a signaling callback that takes a message type and
 * a payload. The answer SDP and each local ICE candidate go out through it, and remote candidates
 * come back through AddRemoteIceCandidate. AcceptOfferAsync must run first, because it creates the
 * peer connection. It then waits on a shared completion source that resolves true when the channel
 * opens, or false on connection loss, cancellation or disposal. After that, SendAsync,
 * DataReceived and Closed carry the traffic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;

namespace InternetMouse.Core.Network;

/// <summary>Servidor ICE (URLs e credenciais opcionais).</summary>
public sealed record IceServerConfig(string[] Urls, string? Username, string? Credential);

/// <summary>
/// DataChannel WebRTC entre host e cliente.
///
/// A negociação ocorre sobre os ciclos WEBRTC_OFFER/ANSWER/ICE da sinalização.
/// O canal é criado pelo outro lado e aqui se aguarda o `ondatachannel`.
/// </summary>
public sealed class WebRtcPeer : IAsyncDisposable
{
    public const string DataChannelLabel = "input";

    private readonly ILogger? _logger;
    private readonly Func<string, string, Task> _sendSignaling;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting AcceptOfferAsync from resuming inline on
    /// the SIPSorcery callback thread. Only the first TrySetResult takes effect, so a later false
    /// after true is ignored.
    /// </summary>
    private readonly TaskCompletionSource<bool> _channelOpen = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private RTCPeerConnection? _pc;
    private RTCDataChannel? _channel;

    public WebRtcPeer(Func<string, string, Task> sendSignaling, ILogger? logger = null)
    {
        _sendSignaling = sendSignaling;
        _logger = logger;
    }

    public event Action<byte[]>? DataReceived;
    public event Action? Closed;

    public bool IsOpen => _channel?.readyState == RTCDataChannelState.open;

    /// <summary>Tipos dos candidatos ICE nomeados (local e remoto): <c>host</c>, <c>srflx</c>, <c>relay</c>…</summary>
    public string SelectedRoute { get; private set; } = "desconhecida";

    public async Task<bool> AcceptOfferAsync(
        string offerSdp,
        IReadOnlyList<IceServerConfig> iceServers,
        CancellationToken ct)
    {
        var config = new RTCConfiguration
        {
            iceServers = iceServers.Select(server => new RTCIceServer
            {
                urls       = string.Join(",", server.Urls),
                username   = server.Username,
                credential = server.Credential,
            }).ToList(),
        };

        _pc = new RTCPeerConnection(config);
        _pc.ondatachannel += OnDataChannel;
        _pc.onicecandidate += candidate =>
        {
            // Null candidates are skipped and never signaled.
            if (candidate is null) return;
            _logger?.LogInformation("WebRTC: candidato local {Candidate}", candidate);
            // This is fire-and-forget. SendIceAsync catches its own failures, so the discarded
            // task cannot surface an exception.
            _ = SendIceAsync(candidate);
        };
        _pc.onconnectionstatechange += state =>
        {
            _logger?.LogInformation("WebRTC: estado {State}", state);
            // Resolving false here lets a pending AcceptOfferAsync return instead of waiting
            // forever. Closed can also fire from the channel's onclose, so handlers may run more
            // than once.
            if (state is RTCPeerConnectionState.disconnected or RTCPeerConnectionState.closed
                or RTCPeerConnectionState.failed)
            {
                _channelOpen.TrySetResult(false);
                Closed?.Invoke();
            }
        };

        var setResult = _pc.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = RTCSdpType.offer,
            sdp  = offerSdp,
        });
        // When the offer is rejected, no answer is sent and the method returns false without
        // waiting for the channel.
        if (setResult != SetDescriptionResultEnum.OK)
        {
            _logger?.LogWarning("WebRTC: oferta rejeitada ({Result})", setResult);
            return false;
        }

        var answer = _pc.createAnswer(null);
        await _pc.setLocalDescription(answer).ConfigureAwait(false);
        await _sendSignaling("WEBRTC_ANSWER", answer.sdp).ConfigureAwait(false);

        // Cancellation resolves the wait with false rather than throwing. The registration is
        // released when the method returns.
        using var registration = ct.Register(() => _channelOpen.TrySetResult(false));
        var open = await _channelOpen.Task.ConfigureAwait(false);
        // The route is read again here because the nominated candidate pair may only be known once
        // the channel is open.
        if (open) UpdateSelectedRoute();
        return open;
    }

    public void AddRemoteIceCandidate(string candidate, string? sdpMid, ushort sdpMLineIndex)
    {
        // Candidates that arrive before AcceptOfferAsync creates the connection are dropped.
        // Candidates the library rejects are logged at debug level and ignored.
        if (_pc is null) return;
        try
        {
            _pc.addIceCandidate(new RTCIceCandidateInit
            {
                candidate     = candidate,
                sdpMid        = sdpMid,
                sdpMLineIndex = sdpMLineIndex,
            });
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "WebRTC: candidato remoto inválido");
        }
    }

    public Task SendAsync(byte[] data)
    {
        var channel = _channel;
        // The property pattern also fails when no channel is attached, so a null channel throws
        // the same exception.
        if (channel is not { readyState: RTCDataChannelState.open })
            throw new InvalidOperationException("WebRTC data channel não está aberto");
        channel.send(data);
        return Task.CompletedTask;
    }

    private void OnDataChannel(RTCDataChannel channel)
    {
        // Channels with any other label are never attached, so they cannot resolve the wait or
        // deliver data.
        if (channel.label != DataChannelLabel)
        {
            _logger?.LogWarning("WebRTC: canal inesperado {Label}", channel.label);
            return;
        }
        AttachChannel(channel);
    }

    private void AttachChannel(RTCDataChannel channel)
    {
        _channel = channel;
        channel.onopen += () =>
        {
            _logger?.LogInformation("WebRTC: DataChannel aberto");
            UpdateSelectedRoute();
            _channelOpen.TrySetResult(true);
        };
        channel.onclose += () =>
        {
            _logger?.LogInformation("WebRTC: DataChannel fechado");
            Closed?.Invoke();
        };
        channel.onmessage += (_, _, data) => DataReceived?.Invoke(data);
        // A channel that is already open on arrival resolves the wait here, without relying on the
        // onopen handler that was just added.
        if (channel.readyState == RTCDataChannelState.open)
        {
            UpdateSelectedRoute();
            _channelOpen.TrySetResult(true);
        }
    }

    private void UpdateSelectedRoute()
    {
        var entry = _pc?.GetRtpChannel()?.NominatedEntry;
        var local = entry?.LocalCandidate;
        var remote = entry?.RemoteCandidate;
        // With no nominated pair yet, SelectedRoute keeps its earlier value; otherwise it reads
        // like "host <-> srflx".
        if (local is null || remote is null) return;
        SelectedRoute = $"{local.type} <-> {remote.type}";
        _logger?.LogInformation("WebRTC: rota {Route}", SelectedRoute);
    }

    private async Task SendIceAsync(RTCIceCandidate candidate)
    {
        try
        {
            await _sendSignaling("WEBRTC_ICE", candidate.toJSON()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "WebRTC: falha ao enviar candidato local");
        }
    }

    public ValueTask DisposeAsync()
    {
        // The wait is resolved first so a pending AcceptOfferAsync returns. Close errors are
        // swallowed so disposal always completes.
        _channelOpen.TrySetResult(false);
        try { _channel?.close(); } catch { /* encerrando */ }
        try { _pc?.close(); } catch { /* encerrando */ }
        _channel = null;
        _pc = null;
        return ValueTask.CompletedTask;
    }
}
