namespace InternetMouse.Core.Network;

/// <summary>Optional VPS rendezvous configuration (disabled by default).</summary>
public sealed class VpsSettings
{
    public bool Enabled { get; set; }
    public string BaseUrl { get; init; } = "";
    public string ApiPrefix { get; init; } = "";
    public string WebSocketPrefix { get; init; } = "";

    public string ApiUrl(string path) => BaseUrl.TrimEnd('/') + ApiPrefix + path;

    public string WsDeviceUrl(string accessToken) =>
        BaseUrl.TrimEnd('/').Replace("https://", "wss://", StringComparison.OrdinalIgnoreCase)
               .Replace("http://", "ws://", StringComparison.OrdinalIgnoreCase) +
        WebSocketPrefix + "/device?token=" + Uri.EscapeDataString(accessToken);
}

public sealed record VpsRegistration(string ServerDeviceId, string AccessToken, int ExpiresIn);

public sealed record VpsPairingCreated(
    string PairingId,
    string Token,
    string ManualCode,
    DateTimeOffset ExpiresAt);
