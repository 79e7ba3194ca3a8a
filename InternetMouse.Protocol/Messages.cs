/*
 * Defines the three handshake records exchanged before a session starts, each a MessagePack object
 * deriving from ProtocolMessage. Every constructor hands a fixed MessageType to the base, so a
 * caller cannot build a challenge tagged as a response. Challenge and response carry the same
 * fields; only that type and the union tag on ProtocolMessage tell them apart.
 */
using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>Client -> Host handshake message.</summary>
[MessagePackObject]
public sealed record SessionChallengeMessage
    : ProtocolMessage
{
    /// <summary>
    /// SequenceNumber and TimestampMs go to the base, which serializes them at keys 0 to 2; the
    /// fields declared here start at key 7.
    /// </summary>
    public SessionChallengeMessage(long SequenceNumber, long TimestampMs, string DeviceId, byte[] PublicKey, string Fingerprint, byte ProtocolVersion, byte[] Nonce)
        : base(MessageType.SessionChallenge, SequenceNumber, TimestampMs)
    {
        this.DeviceId = DeviceId;
        this.PublicKey = PublicKey;
        this.Fingerprint = Fingerprint;
        this.ProtocolVersion = ProtocolVersion;
        this.Nonce = Nonce;
    }

    /// <summary>
    /// Keys fix each field's position in the MessagePack array, so renumbering one breaks decoding
    /// by peers built against the old numbers.
    /// </summary>
    [Key(7)]
    public string DeviceId { get; init; }

    /// <summary>
    /// CryptoSession.DeriveSession reads the peer key with ImportSubjectPublicKeyInfo, so an
    /// SPKI-encoded ECDH key such as ExportPublicKeyForEcdh returns fits here.
    /// </summary>
    [Key(8)]
    public byte[] PublicKey { get; init; }

    [Key(9)]
    public string Fingerprint { get; init; }

    [Key(10)]
    public byte ProtocolVersion { get; init; }

    /// <summary>
    /// CryptoSession orders the two handshake nonces bytewise before building the HKDF salt and
    /// session id, so both sides get the same values whichever nonce they pass first.
    /// </summary>
    [Key(11)]
    public byte[] Nonce { get; init; }

    /// <summary>
    /// Deconstruct yields the base fields first, so positional patterns list them before the
    /// handshake fields.
    /// </summary>
    public void Deconstruct(out long SequenceNumber, out long TimestampMs, out string DeviceId, out byte[] PublicKey, out string Fingerprint, out byte ProtocolVersion, out byte[] Nonce)
    {
        SequenceNumber = this.SequenceNumber;
        TimestampMs = this.TimestampMs;
        DeviceId = this.DeviceId;
        PublicKey = this.PublicKey;
        Fingerprint = this.Fingerprint;
        ProtocolVersion = this.ProtocolVersion;
        Nonce = this.Nonce;
    }
}

/// <summary>Host -> Client handshake response.</summary>
[MessagePackObject]
public sealed record SessionResponseMessage
    : ProtocolMessage
{
    public SessionResponseMessage(long SequenceNumber, long TimestampMs, string DeviceId, byte[] PublicKey, string Fingerprint, byte ProtocolVersion, byte[] Nonce)
        : base(MessageType.SessionResponse, SequenceNumber, TimestampMs)
    {
        this.DeviceId = DeviceId;
        this.PublicKey = PublicKey;
        this.Fingerprint = Fingerprint;
        this.ProtocolVersion = ProtocolVersion;
        this.Nonce = Nonce;
    }

    [Key(7)]
    public string DeviceId { get; init; }

    [Key(8)]
    public byte[] PublicKey { get; init; }

    [Key(9)]
    public string Fingerprint { get; init; }

    [Key(10)]
    public byte ProtocolVersion { get; init; }

    [Key(11)]
    public byte[] Nonce { get; init; }

    public void Deconstruct(out long SequenceNumber, out long TimestampMs, out string DeviceId, out byte[] PublicKey, out string Fingerprint, out byte ProtocolVersion, out byte[] Nonce)
    {
        SequenceNumber = this.SequenceNumber;
        TimestampMs = this.TimestampMs;
        DeviceId = this.DeviceId;
        PublicKey = this.PublicKey;
        Fingerprint = this.Fingerprint;
        ProtocolVersion = this.ProtocolVersion;
        Nonce = this.Nonce;
    }
}

/// <summary>Client -> Host authentication confirmation.</summary>
[MessagePackObject]
public sealed record SessionStartMessage
    : ProtocolMessage
{
    public SessionStartMessage(long SequenceNumber, long TimestampMs, string AndroidAppVersion)
        : base(MessageType.SessionStart, SequenceNumber, TimestampMs)
    {
        this.AndroidAppVersion = AndroidAppVersion;
    }

    [Key(7)]
    public string AndroidAppVersion { get; init; }

    public void Deconstruct(out long SequenceNumber, out long TimestampMs, out string AndroidAppVersion)
    {
        SequenceNumber = this.SequenceNumber;
        TimestampMs = this.TimestampMs;
        AndroidAppVersion = this.AndroidAppVersion;
    }
}
