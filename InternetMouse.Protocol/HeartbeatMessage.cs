using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Periodic liveness frame exchanged by both peers. No payload beyond the
/// common header; the viewer sends one every <see cref="ProtocolConstants.HeartbeatIntervalMs"/>,
/// and the host sends its own on the same cadence, so either side can detect
/// that the peer has vanished.
/// </summary>
[MessagePackObject]
public sealed record HeartbeatMessage(
    [property: Key(2)] long SequenceNumber,
    [property: Key(3)] long TimestampMs)
    : ProtocolMessage(MessageType.Heartbeat, SequenceNumber, TimestampMs);
