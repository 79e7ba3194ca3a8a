using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace InternetMouse.Protocol;

/// <summary>
/// Manages encrypted ECDH (P-256) sessions with AES-GCM using SequenceNumber as explicit nonce/counter.
/// </summary>
public sealed class CryptoSession : IDisposable
{
    /// <summary>
    /// Both peers must use this exact string, because changing it changes every derived session
    /// key.
    /// </summary>
    private const string HkdfInfo = "internetmouse-session-v1";

    private readonly byte[] _sessionKey;
    private readonly uint _sessionId;
    private readonly ReplayWindow _replayWindow = new();
    private long _sendSequence;

    /// <summary>The 32-bit session identifier used for AAD and nonce construction.</summary>
    public uint SessionId => _sessionId;

    /// <summary>True if the session has been established.</summary>
    public bool IsEstablished => _sessionKey.Length > 0;

    private CryptoSession(byte[] sessionKey, uint sessionId)
    {
        _sessionKey = sessionKey;
        _sessionId = sessionId;
    }

    /// <summary>Generates a cryptographically random nonce for the handshake.</summary>
    public static byte[] GenerateNonce(int size = 16)
    {
        return RandomNumberGenerator.GetBytes(size);
    }

    /// <summary>Derives a session key using ECDH and HKDF.</summary>
    public static CryptoSession DeriveSession(
        DeviceIdentity localIdentity,
        byte[] remotePublicKey,
        byte[] nonceA,
        byte[] nonceB,
        uint sessionId)
    {
        // The device's ECDSA P-256 key is reused as the ECDH private key, so one persistent key
        // pair serves both signing and key agreement.
        using var localEcdh = localIdentity.CreateEcdhFromPrivate();
        using var remoteEcdh = ECDiffieHellman.Create();
        remoteEcdh.ImportSubjectPublicKeyInfo(remotePublicKey, out _);

        byte[] sharedSecret = localEcdh.DeriveRawSecretAgreement(remoteEcdh.PublicKey);
        // The salt is built from the nonces in sorted order, so both peers derive the same key
        // whichever side supplied nonceA.
        byte[] salt = BuildCanonicalSalt(nonceA, nonceB);

        // This yields a 32-byte key, which is AES-256 for the AES-GCM calls below.
        byte[] sessionKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, salt, System.Text.Encoding.UTF8.GetBytes(HkdfInfo));
        return new CryptoSession(sessionKey, sessionId);
    }

    /// <summary>Derives a deterministic 32-bit session identifier from the handshake nonces.</summary>
    public static uint DeriveSessionId(byte[] nonceA, byte[] nonceB)
    {
        var canonicalInput = BuildCanonicalSalt(nonceA, nonceB);
        var digest = SHA256.HashData(canonicalInput);
        var sessionId = BinaryPrimitives.ReadUInt32BigEndian(digest.AsSpan(0, 4));
        // A digest prefix of zero is mapped to 1, so this method never returns 0.
        return sessionId == 0 ? 1u : sessionId;
    }

    /// <summary>
    /// The nonces are joined in ascending byte order. For example, nonceA = [02] and nonceB = [01]
    /// give [01 02], and so does the swapped call. This makes the result independent of argument
    /// order.
    /// </summary>
    private static byte[] BuildCanonicalSalt(byte[] nonceA, byte[] nonceB)
    {
        if (nonceA.AsSpan().SequenceCompareTo(nonceB) <= 0)
        {
            var salt = new byte[nonceA.Length + nonceB.Length];
            Buffer.BlockCopy(nonceA, 0, salt, 0, nonceA.Length);
            Buffer.BlockCopy(nonceB, 0, salt, nonceA.Length, nonceB.Length);
            return salt;
        }

        var saltReversed = new byte[nonceA.Length + nonceB.Length];
        Buffer.BlockCopy(nonceB, 0, saltReversed, 0, nonceB.Length);
        Buffer.BlockCopy(nonceA, 0, saltReversed, nonceB.Length, nonceA.Length);
        return saltReversed;
    }

    /// <summary>Encrypts a message payload with AES-GCM.</summary>
    public byte[] Encrypt(MessageType messageType, byte[] plaintext)
    {
        // The first message sent gets sequence 1. The increment is atomic, so concurrent senders
        // never share a sequence number and so never share a GCM nonce under one key.
        long sequenceNumber = Interlocked.Increment(ref _sendSequence);
        return EncryptWithSequence(messageType, plaintext, sequenceNumber);
    }

    /// <summary>Encrypts a message payload using an explicitly provided sequence number.</summary>
    public byte[] EncryptWithSequence(MessageType messageType, byte[] plaintext, long sequenceNumber)
    {
        // The frame is laid out as AAD (16 bytes), then ciphertext, then tag (16 bytes). The AAD
        // goes out in clear because the receiver reads the sequence number from it.
        var aad = BuildAad(messageType, sequenceNumber);
        var nonce = BuildNonce(sequenceNumber);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];

        using var aesGcm = new AesGcm(_sessionKey, tagSizeInBytes: 16);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, aad);

        var combined = new byte[aad.Length + ciphertext.Length + tag.Length];
        Buffer.BlockCopy(aad, 0, combined, 0, aad.Length);
        Buffer.BlockCopy(ciphertext, 0, combined, aad.Length, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, combined, aad.Length + ciphertext.Length, tag.Length);

        return combined;
    }

    /// <summary>Decrypts a framed encrypted payload. Returns null if decryption or replay validation fails.</summary>
    public byte[]? Decrypt(byte[] encryptedFrame)
    {
        // The minimum frame is the 16-byte AAD plus the 16-byte tag, which is an empty payload.
        if (encryptedFrame.Length < 16 + 16)
            return null;

        var aad = encryptedFrame[..16];
        var ciphertextAndTagLength = encryptedFrame.Length - 16;
        // The ciphertext lies between the AAD and the trailing 16-byte tag.
        var ciphertext = encryptedFrame[16..ciphertextAndTagLength];
        var tag = encryptedFrame[ciphertextAndTagLength..];

        // The sequence number is taken from AAD bytes 5 to 12, matching the layout written by
        // BuildAad.
        long sequenceNumber = BinaryPrimitives.ReadInt64BigEndian(aad.AsSpan(5, 8));
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The nonce uses this session's own id, so a frame sealed under a different session id
        // fails authentication.
        var nonce = BuildNonce(sequenceNumber);
        var plaintext = new byte[ciphertext.Length];

        try
        {
            using var aesGcm = new AesGcm(_sessionKey, tagSizeInBytes: 16);
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, aad);

            // The replay check runs only after the tag has verified, so forged frames cannot move
            // the replay window.
            if (!_replayWindow.Validate(sequenceNumber, nowMs))
                return null;

            return plaintext;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Builds the 16-byte AAD for a message.</summary>
    public byte[] BuildAad(MessageType messageType, long sequenceNumber)
    {
        var aad = new byte[16];
        // Byte 0 is fixed at 1. Bytes 1 to 4 hold the session id, bytes 5 to 12 the sequence
        // number, and byte 13 the message type. All are big-endian and all are authenticated.
        aad[0] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(aad.AsSpan(1, 4), _sessionId);
        BinaryPrimitives.WriteInt64BigEndian(aad.AsSpan(5, 8), sequenceNumber);
        aad[13] = (byte)messageType;
        // bytes 14-15 reserved/zero
        return aad;
    }

    /// <summary>
    /// The 12-byte GCM nonce is the 4-byte session id followed by the 8-byte sequence number. It
    /// stays unique for a key only while sequence numbers are not reused.
    /// </summary>
    private byte[] BuildNonce(long sequenceNumber)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(0, 4), _sessionId);
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4, 8), sequenceNumber);
        return nonce;
    }

    /// <summary>
    /// Resets send sequence before anything is sent. Once a frame has gone out, a new session on the
    /// same connection derives a new CryptoSession, since reusing a sequence number reuses its GCM
    /// nonce under this key.
    /// </summary>
    public void ResetSendSequence()
    {
        if (Interlocked.Read(ref _sendSequence) > 0)
            throw new InvalidOperationException("Frames were already sent under this key; derive a new session.");
        Interlocked.Exchange(ref _sendSequence, 0);
    }

    public void Dispose()
    {
        // The key is zeroed in place. After this, the session can no longer encrypt with the real
        // key.
        CryptographicOperations.ZeroMemory(_sessionKey);
        _replayWindow.Reset();
    }
}
