using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// 0x11 — PC → iPhone. Sent after a successful TOTP exchange.
/// </summary>
[MessagePackObject]
public sealed record SessionAcceptMessage(
    [property: Key(3)] long SequenceNumber,
    [property: Key(4)] long TimestampMs,
    /// <summary>Display-only version string, e.g. "1.0.0".</summary>
    [property: Key(5)] string WindowsAppVersion,
    /// <summary>PC display name shown in the iPhone connection banner.</summary>
    [property: Key(6)] string PcName
) : ProtocolMessage(MessageType.SessionAccept, SequenceNumber, TimestampMs);
