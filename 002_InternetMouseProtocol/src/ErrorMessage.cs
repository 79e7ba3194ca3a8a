namespace InternetMouse.Protocol;

/// <summary>
/// Error notification message.
/// </summary>
public sealed record ErrorMessage(
    long SequenceNumber,
    long TimestampMs,
    ErrorCode ErrorCode,
    string Message
) : ProtocolMessage(MessageType.Error, SequenceNumber, TimestampMs);
