/*
 * Defines the numeric wire identifiers for protocol messages and their enum fields. ProtocolCodec
 * sends each value as its underlying integer and casts it back on receipt, so changing an existing
 * number breaks decoding against any peer that still uses the old one. Message types are grouped
 * into numeric bands: 1–2, 16–19, 32–38 and 48–52.
 */
namespace InternetMouse.Protocol;

/// <summary>
/// Protocol message type identifiers.
/// </summary>
public enum MessageType : byte
{
    SessionChallenge = 1,
    SessionResponse = 2,
    SessionStart = 16,
    SessionAccept = 17,
    SessionReject = 18,
    SessionEnd = 19,
    MouseMove = 32,
    MouseButton = 33,
    MouseWheel = 34,
    KeyEvent = 35,
    InputState = 36,
    ReleaseAll = 37,
    KeyboardSettings = 38,
    Ping = 48,
    Pong = 49,
    Heartbeat = 50,
    Error = 51,
    TransportInfo = 52
}

public enum MouseButton : byte
{
    Left = 0,
    Right = 1,
    Middle = 2,
    X1 = 3,
    X2 = 4
}

public enum ButtonAction : byte
{
    Down = 0,
    Up = 1
}

public enum KeyAction : byte
{
    Down = 0,
    Up = 1
}

public enum KeyboardMode : byte
{
    Hybrid = 0,
    Physical = 1,
    Text = 2
}

public enum KeyboardLayout : byte
{
    Abnt2 = 0,
    Us = 1,
    UsIntl = 2
}

/// <summary>
/// Unlike the byte enums here, this one is ushort, and the codec writes and reads it with ushort
/// casts.
/// </summary>
public enum ErrorCode : ushort
{
    IncompatibleVersion = 1,
    AuthFailed = 2,
    DeviceRevoked = 3,
    SessionBusy = 4,
    ReplayDetected = 5,
    DecryptFailed = 6,
    Timeout = 7,
    RateLimited = 8
}

public enum TransportMode : byte
{
    Auto = 0,
    Local = 1,
    Internet = 2,
    LocalTcp = 3,
    LocalQuic = 4
}
