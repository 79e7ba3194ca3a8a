using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// 0x12 — PC → iPhone. Sent when a session request is rejected (wrong TOTP,
/// rate-limited, etc.). A new session must be initiated after rejection.
/// </summary>
[MessagePackObject]
public sealed record SessionRejectMessage(
    [property: Key(3)] long SequenceNumber,
    [property: Key(4)] long TimestampMs,
    [property: Key(5)] byte ReasonCode,
    /// <summary>Human-readable reason; safe to display in PC UI.</summary>
    [property: Key(6)] string ReasonMessage
) : ProtocolMessage(MessageType.SessionReject, SequenceNumber, TimestampMs);
