namespace InternetMouse.Protocol;

/// <summary>
/// Protocol version constants.
/// </summary>
public static class ProtocolVersion
{
    /// <summary>
    /// Carried as a byte in challenge and response messages.
    /// </summary>
    public const byte Current = 1;
    public const string AppVersion = "1.0.0-phase1";
}
