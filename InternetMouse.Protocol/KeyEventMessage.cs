using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Sent by the viewer to trigger a keyboard event on the host machine.
/// The Android view encodes the hardware keyboard event with its modifier
/// state and either a printable Unicode character or a scan code.
/// The host is responsible for converting Android-level info to the host's
/// native keyboard input (SendInput VK_* codes on Windows).
/// </summary>
[MessagePackObject]
public sealed record KeyEventMessage(
    [property: Key(2)] long SequenceNumber,
    [property: Key(3)] long TimestampMs,
    [property: Key(4)] KeyAction Action,
    /// <summary>
    /// Android KeyEvent keyCode (AKEYCODE_*). 0 if the event originated from
    /// an IME/soft keyboard with no associated key code.
    /// </summary>
    [property: Key(5)] int AndroidKeyCode,
    /// <summary>
    /// Hardware scan code (may be 0 if not available).
    /// </summary>
    [property: Key(6)] int AndroidScanCode,
    /// <summary>
    /// Unicode character for printable keystrokes, 0 for control/navigation keys.
    /// </summary>
    [property: Key(7)] int UnicodeChar,
    /// <summary>
    /// Android meta-state bitmask identifying modifier keys (Shift, Ctrl, Alt, Meta, CapsLock).
    /// </summary>
    [property: Key(8)] int MetaState,
    /// <summary>
    /// Number of times the key has repeated (0 for the initial press).
    /// </summary>
    [property: Key(9)] int RepeatCount,
    /// <summary>
    /// Android device ID of the hardware keyboard that generated this event (0 for IME).
    /// </summary>
    [property: Key(10)] int DeviceId = 0)
    : ProtocolMessage(MessageType.KeyEvent, SequenceNumber, TimestampMs);
