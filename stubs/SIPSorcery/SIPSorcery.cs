// Stand-in for the SIPSorcery WebRTC library (namespace SIPSorcery.Net), which no registry here
// serves. It holds only the types and members that WebRtcPeer uses, and carries the data channel
// over plain TCP on this machine instead of ICE, DTLS and SCTP.
//
// Wire form, for a peer that plays the offering side:
// - The offer's SDP lists the offerer's TCP listener as host candidates, one line each:
//   "a=candidate:1 1 tcp 1 <address> <port> typ host"; addIceCandidate takes the same
//   "candidate:..." form. Any other SDP type than offer is refused.
// - The answering side (this library) connects to the first candidate it knows once its local
//   description is set, or when addIceCandidate hands one in later; then onicecandidate reports
//   its own end of the connection.
// - Every frame, either way, is a 4-byte big-endian length followed by that many bytes.
// - The offerer's first frame is the data channel's label (UTF-8); ondatachannel then raises an
//   open channel with that label. Each later frame is one message of that channel.
// - close() or a dropped connection closes the channel: onclose, then onconnectionstatechange
//   with closed (failed when the connection was never made).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, answer }

public enum SetDescriptionResultEnum { OK, WrongSdpType }

public enum RTCPeerConnectionState { connected, disconnected, failed, closed }

public enum RTCDataChannelState { open, closed }

public sealed class RTCIceServer
{
    public string? urls { get; set; }
    public string? username { get; set; }
    public string? credential { get; set; }
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = [];
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public sealed class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

/// <summary>A host candidate: a TCP end point on this machine.</summary>
public sealed class RTCIceCandidate(IPEndPoint endPoint)
{
    public string type => "host";
    public string candidate => $"candidate:1 1 tcp 1 {endPoint.Address} {endPoint.Port} typ host";

    public string toJSON() => JsonSerializer.Serialize(new { candidate, sdpMid = "0", sdpMLineIndex = 0 });

    public override string ToString() => candidate;

    internal static IPEndPoint Parse(string candidate)
    {
        var parts = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var typ = Array.IndexOf(parts, "typ");
        if (typ < 2) throw new FormatException($"not a candidate: {candidate}");
        return new IPEndPoint(IPAddress.Parse(parts[typ - 2]), int.Parse(parts[typ - 1]));
    }
}

public sealed record CandidatePair(RTCIceCandidate LocalCandidate, RTCIceCandidate RemoteCandidate);

public sealed class RTCIceChannel
{
    public CandidatePair? NominatedEntry { get; internal set; }
}

public sealed class RTCDataChannel
{
    private readonly NetworkStream _stream;
    private readonly object _sendLock = new();

    internal RTCDataChannel(string label, NetworkStream stream)
    {
        this.label = label;
        _stream = stream;
    }

    public string label { get; }
    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.open;

    // Channels are handed over already open, so this never fires.
    public event Action? onopen { add { } remove { } }
    public event Action? onclose;
    /// <summary>Raised with the channel, the payload protocol (0 here) and the message.</summary>
    public event Action<RTCDataChannel, int, byte[]>? onmessage;

    public void send(byte[] data)
    {
        var frame = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, data.Length);
        data.CopyTo(frame, 4);
        lock (_sendLock) _stream.Write(frame);
    }

    public void close() => _stream.Dispose();

    internal void Receive(byte[] data) => onmessage?.Invoke(this, 0, data);

    internal void SetClosed()
    {
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }
}

public sealed class RTCPeerConnection
{
    private readonly TcpClient _tcp = new() { NoDelay = true };
    private readonly RTCIceChannel _iceChannel = new();
    private readonly List<IPEndPoint> _remoteCandidates = [];
    private bool _localDescriptionSet;
    private bool _started;

    public RTCPeerConnection(RTCConfiguration configuration)
    {
    }

    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        if (description.type != RTCSdpType.offer) return SetDescriptionResultEnum.WrongSdpType;
        foreach (var line in description.sdp.Split('\n').Select(l => l.Trim()))
        {
            if (line.StartsWith("a=candidate:", StringComparison.Ordinal))
                _remoteCandidates.Add(RTCIceCandidate.Parse(line[2..]));
        }
        return SetDescriptionResultEnum.OK;
    }

    public RTCSessionDescriptionInit createAnswer(object? options) => new()
    {
        type = RTCSdpType.answer,
        sdp = "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=application 9 TCP webrtc-datachannel\r\na=setup:active\r\n",
    };

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        _localDescriptionSet = true;
        StartIfReady();
        return Task.CompletedTask;
    }

    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
        _remoteCandidates.Add(RTCIceCandidate.Parse(candidate.candidate));
        StartIfReady();
    }

    public RTCIceChannel GetRtpChannel() => _iceChannel;

    public void close() => _tcp.Dispose();

    private void StartIfReady()
    {
        if (_started || !_localDescriptionSet || _remoteCandidates.Count == 0) return;
        _started = true;
        _ = RunAsync(_remoteCandidates[0]);
    }

    private async Task RunAsync(IPEndPoint remote)
    {
        var connected = false;
        RTCDataChannel? channel = null;
        try
        {
            await _tcp.ConnectAsync(remote);
            connected = true;
            var stream = _tcp.GetStream();
            var local = new RTCIceCandidate((IPEndPoint)_tcp.Client.LocalEndPoint!);
            _iceChannel.NominatedEntry = new CandidatePair(local, new RTCIceCandidate(remote));
            onicecandidate?.Invoke(local);
            onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);

            channel = new RTCDataChannel(Encoding.UTF8.GetString(await ReadFrameAsync(stream)), stream);
            ondatachannel?.Invoke(channel);
            while (true)
                channel.Receive(await ReadFrameAsync(stream));
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // The connection dropped, was closed or could not be made.
        }

        channel?.SetClosed();
        onconnectionstatechange?.Invoke(connected ? RTCPeerConnectionState.closed : RTCPeerConnectionState.failed);
    }

    private static async Task<byte[]> ReadFrameAsync(NetworkStream stream)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header);
        var frame = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        await stream.ReadExactlyAsync(frame);
        return frame;
    }
}
