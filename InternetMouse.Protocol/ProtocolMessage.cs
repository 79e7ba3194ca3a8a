/*
 * Declares the abstract base of every protocol message and registers each concrete record under a
 * MessagePack union tag, so a value serialized as ProtocolMessage carries that tag and
 * deserializes back to the matching subtype. The tags fall in separate blocks: 1 to 2, 16 to 19,
 * 32 to 38 and 48 to 52.
 */
using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Abstract base for all protocol messages.
/// </summary>
[Union(1, typeof(SessionChallengeMessage))]
[Union(2, typeof(SessionResponseMessage))]
[Union(16, typeof(SessionStartMessage))]
[Union(17, typeof(SessionAcceptMessage))]
[Union(18, typeof(SessionRejectMessage))]
[Union(19, typeof(SessionEndMessage))]
[Union(32, typeof(MouseMoveMessage))]
[Union(33, typeof(MouseButtonMessage))]
[Union(34, typeof(MouseWheelMessage))]
[Union(35, typeof(KeyEventMessage))]
[Union(36, typeof(InputStateMessage))]
[Union(37, typeof(ReleaseAllMessage))]
[Union(38, typeof(KeyboardSettingsMessage))]
[Union(48, typeof(PingMessage))]
[Union(49, typeof(PongMessage))]
[Union(50, typeof(HeartbeatMessage))]
[Union(51, typeof(ErrorMessage))]
[Union(52, typeof(TransportInfoMessage))]
[MessagePackObject]
[Serializable]
public abstract record ProtocolMessage
{
    /// <summary>
    /// Type is set by each subclass constructor rather than computed, so it is written and read as
    /// an ordinary field at key 0.
    /// </summary>
    protected ProtocolMessage(MessageType Type, long SequenceNumber, long TimestampMs)
    {
        this.Type = Type;
        this.SequenceNumber = SequenceNumber;
        this.TimestampMs = TimestampMs;
    }

    [Key(0)]
    public MessageType Type { get; init; }

    [Key(1)]
    public long SequenceNumber { get; init; }

    [Key(2)]
    public long TimestampMs { get; init; }

    public void Deconstruct(out MessageType Type, out long SequenceNumber, out long TimestampMs)
    {
        Type = this.Type;
        SequenceNumber = this.SequenceNumber;
        TimestampMs = this.TimestampMs;
    }
}
