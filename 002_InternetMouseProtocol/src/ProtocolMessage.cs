using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Abstract base for all protocol messages.
/// </summary>
[Union(1, typeof(SessionChallengeMessage))]
[Union(2, typeof(SessionResponseMessage))]
[Union(16, typeof(SessionStartMessage))]
[MessagePackObject]
[Serializable]
public abstract record ProtocolMessage
{
    /// <summary>
    /// Derived records pass their own MessageType, so Type always matches the concrete record.
    /// </summary>
    protected ProtocolMessage(MessageType Type, long SequenceNumber, long TimestampMs)
    {
        this.Type = Type;
        this.SequenceNumber = SequenceNumber;
        this.TimestampMs = TimestampMs;
    }

    /// <summary>
    /// Keys 0 to 2 are shared by all messages, and derived types must not reuse them.
    /// </summary>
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
