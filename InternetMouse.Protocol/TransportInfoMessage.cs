using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Transport information message.
/// </summary>
[MessagePackObject]
public sealed record TransportInfoMessage(
    long SequenceNumber,
    long TimestampMs,
    [property: Key(3)] TransportMode Mode,
    [property: Key(4)] int RttMs
) : ProtocolMessage(MessageType.TransportInfo, SequenceNumber, TimestampMs);
