using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// 0x13 — bidirectional. Either side may send this to end the active session.
/// The other side must stop transmitting and tear down its socket.
/// </summary>
[MessagePackObject]
public sealed record SessionEndMessage(
    [property: Key(3)] long SequenceNumber,
    [property: Key(4)] long TimestampMs,
    [property: Key(5)] byte ReasonCode
) : ProtocolMessage(MessageType.SessionEnd, SequenceNumber, TimestampMs);
