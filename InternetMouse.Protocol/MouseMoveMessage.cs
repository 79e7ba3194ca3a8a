using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// 0x20 — iPhone → PC. Relative cursor movement (delta from the previous
/// <see cref="MouseMoveMessage"/>, including the gyro-synthesised component).
/// </summary>
[MessagePackObject]
public sealed record MouseMoveMessage(
    [property: Key(3)] long SequenceNumber,
    [property: Key(4)] long TimestampMs,
    /// <summary>Horizontal delta in logical pixels; positive = right.</summary>
    [property: Key(5)] short Dx,
    /// <summary>Vertical delta in logical pixels; positive = down (screen convention).</summary>
    [property: Key(6)] short Dy
) : ProtocolMessage(MessageType.MouseMove, SequenceNumber, TimestampMs);
