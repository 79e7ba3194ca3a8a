using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Sent by the viewer to instruct the host to release all currently held modifier
/// keys and mouse buttons. Used during focus loss, session teardown, or when the
/// viewer detects stale state.
/// </summary>
[MessagePackObject]
public sealed record ReleaseAllMessage(
    [property: Key(2)] long SequenceNumber,
    [property: Key(3)] long TimestampMs)
    : ProtocolMessage(MessageType.ReleaseAll, SequenceNumber, TimestampMs);
