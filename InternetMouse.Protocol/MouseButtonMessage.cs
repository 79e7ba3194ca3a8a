using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// 0x21 — iPhone → PC. State change: button pressed or released.
/// Both <c>Action = 1</c> (press) and <c>Action = 0</c> (release) must be
/// delivered even if the packet is loss-tolerated generally.
/// </summary>
[MessagePackObject]
public sealed record MouseButtonMessage(
    [property: Key(3)] long SequenceNumber,
    [property: Key(4)] long TimestampMs,
    [property: Key(5)] MouseButton Button,
    [property: Key(6)] ButtonAction Action,
    /// <summary>
    /// Bitmask of all currently-pressed buttons (bit 0 = left, bit 1 = right,
    /// bit 2 = middle). Used for state recovery after reconnect.
    /// </summary>
    [property: Key(7)] byte ButtonsState
) : ProtocolMessage(MessageType.MouseButton, SequenceNumber, TimestampMs);
