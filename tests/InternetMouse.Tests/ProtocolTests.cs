using MessagePack;

namespace InternetMouse.Tests;

public class ProtocolTests
{
    [Fact]
    public void Codec_round_trips_every_message_type()
    {
        ProtocolMessage[] messages =
        [
            new SessionChallengeMessage(1, 2, "pc", [1, 2], "fp", 1, [3, 4]),
            new SessionResponseMessage(1, 2, "phone", [5], "fp2", 1, [6]),
            new SessionStartMessage(1, 2, "1.2.3"),
            new SessionAcceptMessage(1, 2, "1.0.0", "PC"),
            new SessionRejectMessage(1, 2, 3, "busy"),
            new SessionEndMessage(1, 2, 4),
            new MouseMoveMessage(1, 2, -300, 300),
            new MouseButtonMessage(1, 2, MouseButton.X2, ButtonAction.Up, 0b10000),
            new MouseWheelMessage(1, 2, -120, 240),
            new KeyEventMessage(1, 2, KeyAction.Up, 29, 30, 'a', 0x1000, 2, 7),
            new InputStateMessage(1, 2, 0b101, [59, 29], 1),
            new ReleaseAllMessage(1, 2),
            new KeyboardSettingsMessage(1, 2, KeyboardMode.Text, KeyboardLayout.UsIntl, null),
            new PingMessage(1, 2, uint.MaxValue),
            new PongMessage(1, 2, 9, long.MaxValue),
            new HeartbeatMessage(1, 2),
            new ErrorMessage(1, 2, ErrorCode.RateLimited, "slow down"),
            new TransportInfoMessage(1, 2, TransportMode.LocalQuic, 42),
        ];

        Assert.Equal(Enum.GetValues<MessageType>().Length, messages.Length);
        foreach (var message in messages)
            Assert.Equivalent(message, ProtocolCodec.Decode(ProtocolCodec.Encode(message)), strict: true);
    }

    [Fact]
    public void Codec_refuses_unknown_types_and_missing_fields()
    {
        Assert.Throws<InvalidOperationException>(() => ProtocolCodec.Decode(MessagePackSerializer.Serialize(new object[] { (byte)99, 1L, 2L })));
        Assert.Throws<InvalidOperationException>(() => ProtocolCodec.Decode(MessagePackSerializer.Serialize(new object[] { (byte)32, 1L })));
        Assert.Throws<IndexOutOfRangeException>(() => ProtocolCodec.Decode(MessagePackSerializer.Serialize(new object[] { (byte)32, 1L, 2L, (short)1 })));
    }

    [Fact]
    public void Identity_survives_protect_and_restore()
    {
        using var identity = DeviceIdentity.GenerateNew();
        using var restored = DeviceIdentity.FromProtectedKey(identity.DeviceId, identity.ProtectPrivateKey());

        Assert.Matches("^[0-9a-f]{16}$", identity.Fingerprint);
        Assert.Equal(identity.Fingerprint, restored.Fingerprint);
        Assert.Equal(identity.PublicKeyBytes, restored.PublicKeyBytes);
        Assert.Equal(identity.ExportPublicKeyForEcdh(), restored.ExportPublicKeyForEcdh());
    }

    [Fact]
    public void Both_ends_derive_one_session_and_refuse_tampered_foreign_and_replayed_frames()
    {
        using var pc = DeviceIdentity.GenerateNew();
        using var phone = DeviceIdentity.GenerateNew();
        var pcNonce = CryptoSession.GenerateNonce();
        var phoneNonce = CryptoSession.GenerateNonce();
        var sessionId = CryptoSession.DeriveSessionId(pcNonce, phoneNonce);
        Assert.Equal(sessionId, CryptoSession.DeriveSessionId(phoneNonce, pcNonce));

        using var pcSession = CryptoSession.DeriveSession(pc, phone.ExportPublicKeyForEcdh(), pcNonce, phoneNonce, sessionId);
        using var phoneSession = CryptoSession.DeriveSession(phone, pc.PublicKeyBytes, phoneNonce, pcNonce, sessionId);
        using var foreign = CryptoSession.DeriveSession(phone, pc.PublicKeyBytes, phoneNonce, pcNonce, sessionId + 1);

        var frame = pcSession.Encrypt(MessageType.Ping, [1, 2, 3]);
        Assert.Equal([1, 2, 3], phoneSession.Decrypt(frame));
        Assert.Null(phoneSession.Decrypt(frame));

        var tampered = pcSession.Encrypt(MessageType.Ping, [4]);
        tampered[^1] ^= 1;
        Assert.Null(phoneSession.Decrypt(tampered));
        Assert.Null(foreign.Decrypt(pcSession.Encrypt(MessageType.Ping, [5])));

        // Once frames have gone out, the send sequence can't restart under the same key.
        Assert.Throws<InvalidOperationException>(pcSession.ResetSendSequence);
    }

    [Fact]
    public void Replay_window_refuses_old_duplicate_and_stale_frames()
    {
        var window = new ReplayWindow();
        var now = Phone.Now;

        Assert.True(window.Validate(100, now));
        Assert.False(window.Validate(36, now));
        Assert.True(window.Validate(37, now));
        Assert.False(window.Validate(37, now));
        Assert.False(window.Validate(101, now - ReplayWindow.TimestampToleranceMs - 1000));
    }
}
