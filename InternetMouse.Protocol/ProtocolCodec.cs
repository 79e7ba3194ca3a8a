/*
 * Turns each concrete ProtocolMessage into a positional MessagePack array and back. Every array
 * starts with the type byte, sequence number and timestamp, followed by that type's payload fields
 * in a fixed order. Encode builds the array and Decode reads it by index, so the two switches must
 * keep identical positions per type. Enum fields travel as their underlying integers.
 */
using MessagePack;

namespace InternetMouse.Protocol;

/// <summary>
/// Serializes and deserializes protocol messages using MessagePack (array format).
/// </summary>
public static class ProtocolCodec
{
    /// <summary>
    /// Throws ArgumentException for any ProtocolMessage subtype that has no arm below.
    /// </summary>
    public static byte[] Encode(ProtocolMessage message)
    {
        // Indexes 0–2 form the common header and payload starts at index 3. Each arm's order is
        // the wire contract that Decode reads back. Enums are cast to their underlying integer
        // type so they serialize as plain numbers.
        object[] arr = message switch
        {
            SessionChallengeMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, m.DeviceId, m.PublicKey, m.Fingerprint, m.ProtocolVersion, m.Nonce],
            SessionResponseMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, m.DeviceId, m.PublicKey, m.Fingerprint, m.ProtocolVersion, m.Nonce],
            SessionStartMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, m.AndroidAppVersion],
            SessionAcceptMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, m.WindowsAppVersion, m.PcName],
            SessionRejectMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, m.ReasonCode, m.ReasonMessage],
            SessionEndMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, m.ReasonCode],
            MouseMoveMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, m.Dx, m.Dy],
            MouseButtonMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, (byte)m.Button, (byte)m.Action, m.ButtonsState],
            MouseWheelMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, m.VerticalDelta, m.HorizontalDelta],
            KeyEventMessage m => [
                (byte)m.Type, m.SequenceNumber, m.TimestampMs, (byte)m.Action,
                m.AndroidKeyCode, m.AndroidScanCode, m.UnicodeChar, m.MetaState, m.RepeatCount, m.DeviceId
            ],
            InputStateMessage m => [
                (byte)m.Type, m.SequenceNumber, m.TimestampMs, m.PressedButtons,
                m.PressedKeyCodes, m.MetaState
            ],
            ReleaseAllMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs],
            KeyboardSettingsMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, (byte)m.Mode, (byte)m.Layout, m.DeviceLabel],
            PingMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, m.PingId],
            PongMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, m.PingId, m.ServerTimestampMs],
            HeartbeatMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs],
            ErrorMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, (ushort)m.ErrorCode, m.Message],
            TransportInfoMessage m => [(byte)m.Type, m.SequenceNumber, m.TimestampMs, (byte)m.Mode, m.RttMs],
            _ => throw new ArgumentException($"Unknown message type: {message.Type}", nameof(message))
        };

        // The element types are not recorded, so the receiver only sees generic MessagePack
        // values.
        return MessagePackSerializer.Serialize(arr);
    }

    /// <summary>
    /// Accepts only arrays produced in the Encode layout. Bad input surfaces as exceptions rather
    /// than a null result.
    /// </summary>
    public static ProtocolMessage Decode(byte[] data)
    {
        // Integers come back as whatever integer type the reader picks for the encoded size, not
        // the type that was written. That is why numeric fields go through Convert. Strings and
        // binary come back as string and byte[], so those are cast directly.
        var arr = MessagePackSerializer.Deserialize<object[]>(data);
        // Only the header is checked here. A known type with too few payload fields fails later
        // with an index exception inside its arm.
        if (arr.Length < 3)
            throw new InvalidOperationException("Invalid message: too few fields");

        // Convert.ToByte throws OverflowException for values above 255. A byte with no matching
        // enum member reaches the default arm and throws.
        var type = (MessageType)Convert.ToByte(arr[0]);
        var seq = Convert.ToInt64(arr[1]);
        var ts = Convert.ToInt64(arr[2]);

        // The Convert calls throw OverflowException when a value does not fit its target type, for
        // example a mouse delta outside the Int16 range. The nested InputState key list arrives as
        // object[] and is converted element by element. As an example, [32, 5, 1000, -3, 7]
        // decodes to MouseMoveMessage(5, 1000, -3, 7).
        return type switch
        {
            MessageType.SessionChallenge => new SessionChallengeMessage(seq, ts, (string)arr[3], (byte[])arr[4], (string)arr[5], Convert.ToByte(arr[6]), (byte[])arr[7]),
            MessageType.SessionResponse => new SessionResponseMessage(seq, ts, (string)arr[3], (byte[])arr[4], (string)arr[5], Convert.ToByte(arr[6]), (byte[])arr[7]),
            MessageType.SessionStart => new SessionStartMessage(seq, ts, (string)arr[3]),
            MessageType.SessionAccept => new SessionAcceptMessage(seq, ts, (string)arr[3], (string)arr[4]),
            MessageType.SessionReject => new SessionRejectMessage(seq, ts, Convert.ToByte(arr[3]), (string)arr[4]),
            MessageType.SessionEnd => new SessionEndMessage(seq, ts, Convert.ToByte(arr[3])),
            MessageType.MouseMove => new MouseMoveMessage(seq, ts, Convert.ToInt16(arr[3]), Convert.ToInt16(arr[4])),
            MessageType.MouseButton => new MouseButtonMessage(seq, ts, (MouseButton)Convert.ToByte(arr[3]), (ButtonAction)Convert.ToByte(arr[4]), Convert.ToByte(arr[5])),
            MessageType.MouseWheel => new MouseWheelMessage(seq, ts, Convert.ToInt16(arr[3]), Convert.ToInt16(arr[4])),
            MessageType.KeyEvent => new KeyEventMessage(seq, ts, (KeyAction)Convert.ToByte(arr[3]),
                Convert.ToInt32(arr[4]), Convert.ToInt32(arr[5]), Convert.ToInt32(arr[6]), Convert.ToInt32(arr[7]), Convert.ToInt32(arr[8]), Convert.ToInt32(arr[9])),
            MessageType.InputState => new InputStateMessage(seq, ts, Convert.ToByte(arr[3]),
                ((object[])arr[4]).Select(Convert.ToInt32).ToArray(), Convert.ToInt32(arr[5])),
            MessageType.ReleaseAll => new ReleaseAllMessage(seq, ts),
            MessageType.KeyboardSettings => new KeyboardSettingsMessage(seq, ts, (KeyboardMode)Convert.ToByte(arr[3]),
                (KeyboardLayout)Convert.ToByte(arr[4]), (string)arr[5]),
            MessageType.Ping => new PingMessage(seq, ts, Convert.ToUInt32(arr[3])),
            MessageType.Pong => new PongMessage(seq, ts, Convert.ToUInt32(arr[3]), Convert.ToInt64(arr[4])),
            MessageType.Heartbeat => new HeartbeatMessage(seq, ts),
            MessageType.Error => new ErrorMessage(seq, ts, (ErrorCode)Convert.ToUInt16(arr[3]), (string)arr[4]),
            MessageType.TransportInfo => new TransportInfoMessage(seq, ts, (TransportMode)Convert.ToByte(arr[3]), Convert.ToInt32(arr[4])),
            _ => throw new InvalidOperationException($"Unknown message type: {type}")
        };
    }
}
