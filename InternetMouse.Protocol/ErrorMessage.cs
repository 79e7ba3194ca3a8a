using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Error notification message.
/// </summary>
[MessagePackObject]
public sealed record ErrorMessage(
    long SequenceNumber,
    long TimestampMs,
    [property: Key(3)] ErrorCode ErrorCode,
    [property: Key(4)] string Message
) : ProtocolMessage(MessageType.Error, SequenceNumber, TimestampMs);
