using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// The host's echo of a <see cref="PingMessage"/>, carrying its own clock so the
/// viewer can both measure RTT and estimate the time offset between the two
/// machines.
/// </summary>
[MessagePackObject]
public sealed record PongMessage(
    [property: Key(2)] long SequenceNumber,
    [property: Key(3)] long TimestampMs,
    [property: Key(4)] uint PingId,
    [property: Key(5)] long ServerTimestampMs)
    : ProtocolMessage(MessageType.Pong, SequenceNumber, TimestampMs);
