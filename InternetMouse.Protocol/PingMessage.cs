using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Latency probe sent by the viewer. The host must echo it back as a
/// <see cref="PongMessage"/> with the same <see cref="PingId"/>.
/// </summary>
[MessagePackObject]
public sealed record PingMessage(
    [property: Key(2)] long SequenceNumber,
    [property: Key(3)] long TimestampMs,
    [property: Key(4)] uint PingId)
    : ProtocolMessage(MessageType.Ping, SequenceNumber, TimestampMs);
