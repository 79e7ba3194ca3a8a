using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// 0x22 — iPhone → PC. Scroll wheel event.
/// </summary>
[MessagePackObject]
public sealed record MouseWheelMessage(
    [property: Key(3)] long SequenceNumber,
    [property: Key(4)] long TimestampMs,
    /// <summary>Vertical scroll in 120ths of a notch (120 = one classic click). Positive = up.</summary>
    [property: Key(5)] short VerticalDelta,
    /// <summary>Horizontal scroll in 120ths of a notch (120 = one classic click). Positive = right.</summary>
    [property: Key(6)] short HorizontalDelta
) : ProtocolMessage(MessageType.MouseWheel, SequenceNumber, TimestampMs);
