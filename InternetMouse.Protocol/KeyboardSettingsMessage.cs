using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Sent by the viewer immediately after Hello (and whenever the keyboard toggle
/// changes at runtime) to inform the host whether the viewer is using a hardware
/// keyboard or the Android soft keyboard, and what layout is active.
/// </summary>
[MessagePackObject]
public sealed record KeyboardSettingsMessage(
    [property: Key(2)] long SequenceNumber,
    [property: Key(3)] long TimestampMs,
    [property: Key(4)] KeyboardMode Mode,
    [property: Key(5)] KeyboardLayout Layout,
    [property: Key(6)] string? DeviceLabel)
    : ProtocolMessage(MessageType.KeyboardSettings, SequenceNumber, TimestampMs);
