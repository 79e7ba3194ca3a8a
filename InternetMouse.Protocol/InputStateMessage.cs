using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Sent periodically (or on change) by the viewer to transmit the complete
/// current state of all physical input devices. The host uses this to correct
/// any drift even if individual discrete messages are lost.
/// </summary>
[MessagePackObject]
public sealed record InputStateMessage(
    [property: Key(2)] long SequenceNumber,
    [property: Key(3)] long TimestampMs,
    /// <summary>
    /// Bitmask of currently pressed mouse buttons:
    /// bit 0 = primary (left), bit 1 = right/secondary, bit 2 = middle,
    /// bit 3 = back (X1), bit 4 = forward (X2).
    /// </summary>
    [property: Key(4)] byte PressedButtons,
    /// <summary>
    /// All Android keyCode values currently held down in the hardware keyboard.
    /// Empty array if no physical keys are pressed.
    /// </summary>
    [property: Key(5)] int[] PressedKeyCodes,
    /// <summary>
    /// Android meta-state bitmask for currently active modifiers.
    /// </summary>
    [property: Key(6)] int MetaState)
    : ProtocolMessage(MessageType.InputState, SequenceNumber, TimestampMs);
