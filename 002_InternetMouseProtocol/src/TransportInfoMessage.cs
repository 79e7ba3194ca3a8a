namespace InternetMouse.Protocol;

/// <summary>
/// Transport information message.
/// </summary>
public sealed record TransportInfoMessage(
    long SequenceNumber,
    long TimestampMs,
    TransportMode Mode,
    int RttMs
) : ProtocolMessage(MessageType.TransportInfo, SequenceNumber, TimestampMs);
