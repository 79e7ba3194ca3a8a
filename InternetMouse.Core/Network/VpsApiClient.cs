/*
 * Wraps a server's HTTP API for device registration, pairing creation, ICE server credentials and
 * a health probe, all sent through one HttpClient with a 30-second timeout. RegisterAsync posts
 * the device identity and caches the returned registration until shortly before its token expires.
 * The pairing and ICE calls take an access token as a parameter, so callers register first and
 * pass that token along. JSON responses are read into private snake_case records and copied into
 * public types. Failed requests throw, except in the health probe, which reports failures as a
 * tuple.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using InternetMouse.Protocol;

namespace InternetMouse.Core.Network;

public sealed class VpsApiClient
{
    private readonly HttpClient _http;
    private readonly VpsSettings _settings;
    private readonly ILogger<VpsApiClient>? _logger;
    /// <summary>
    /// Subtracted from the token lifetime so a cached registration is dropped before the server
    /// stops accepting its token.
    /// </summary>
    private static readonly TimeSpan RenewMargin = TimeSpan.FromMinutes(10);

    private VpsRegistration? _cached;
    /// <summary>
    /// MinValue makes the first RegisterAsync call always reach the server.
    /// </summary>
    private DateTimeOffset _cachedExpiresAt = DateTimeOffset.MinValue;

    public VpsApiClient(VpsSettings settings, ILogger<VpsApiClient>? logger = null)
    {
        _settings = settings;
        _logger = logger;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<VpsRegistration> RegisterAsync(DeviceIdentity identity, CancellationToken ct = default)
    {
        // Returns the cached registration without any request while it is still inside its
        // shortened lifetime.
        if (_cached is not null && DateTimeOffset.UtcNow < _cachedExpiresAt)
        {
            return _cached;
        }

        var body = new
        {
            device_id = identity.DeviceId,
            platform = "windows",
            public_key = Convert.ToBase64String(identity.PublicKeyBytes),
            fingerprint = identity.Fingerprint,
            name = Environment.MachineName
        };
        var response = await _http.PostAsJsonAsync(_settings.ApiUrl("/devices/register"), body, ct);
        // A non-success status throws here and leaves the previous cache untouched.
        response.EnsureSuccessStatusCode();
        var parsed = await response.Content.ReadFromJsonAsync<RegisterResponse>(ct)
            ?? throw new InvalidOperationException("empty register response");
        _cached = new VpsRegistration(parsed.ServerDeviceId, parsed.AccessToken, parsed.ExpiresIn);
        // Example: expires_in 3600 gives a cache lifetime of 3600 s minus 600 s, so the cache
        // expires after 50 minutes. If expires_in is 600 or less, the expiry is already past and
        // every call registers again.
        _cachedExpiresAt = DateTimeOffset.UtcNow.AddSeconds(parsed.ExpiresIn) - RenewMargin;
        return _cached;
    }

    public async Task<(bool Ok, string Detail)> CheckHealthAsync(CancellationToken ct = default)
    {
        // No requiere auth. Devolvemos (ok, detalle legible).
        try
        {
            // Built from BaseUrl rather than ApiUrl, and sent without an Authorization header.
            var url = $"{_settings.BaseUrl.TrimEnd('/')}/internetmouse/health";
            var response = await _http.GetAsync(url, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            // Both branches use the same text; only the flag differs, and the response body is
            // included either way.
            return response.IsSuccessStatusCode
                ? (true, $"HTTP {(int)response.StatusCode} — {body}")
                : (false, $"HTTP {(int)response.StatusCode} — {body}");
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation or the timeout, becomes a false result with
            // its message.
            return (false, ex.Message);
        }
    }

    public async Task<VpsPairingCreated> CreatePairingAsync(string accessToken, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _settings.ApiUrl("/pairings/create"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Sends an empty JSON object as the body.
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        var parsed = await response.Content.ReadFromJsonAsync<CreatePairingResponse>(ct)
            ?? throw new InvalidOperationException("empty create pairing response");
        return new VpsPairingCreated(parsed.PairingId, parsed.Token, parsed.ManualCode, parsed.ExpiresAt);
    }

    public async Task<IReadOnlyList<IceServerConfig>> GetIceServersAsync(string accessToken, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _settings.ApiUrl("/turn/credentials"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        var parsed = await response.Content.ReadFromJsonAsync<IceServersResponse>(ct);
        if (parsed is null)
        {
            // A null JSON body yields an empty list instead of an exception.
            return Array.Empty<IceServerConfig>();
        }
        // Copies each entry's URLs, username and credential into an IceServerConfig; the
        // ttl_seconds value is not carried over.
        return parsed.IceServers.Select(server => new IceServerConfig(server.Urls, server.Username, server.Credential)).ToList();
    }

    /// <summary>
    /// JsonPropertyName maps the server's snake_case fields onto these properties.
    /// </summary>
    private sealed record RegisterResponse(
        [property: JsonPropertyName("server_device_id")] string ServerDeviceId,
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    private sealed record CreatePairingResponse(
        [property: JsonPropertyName("pairing_id")] string PairingId,
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("manual_code")] string ManualCode,
        [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

    private sealed record IceServersResponse(
        [property: JsonPropertyName("ice_servers")] List<IceServerEntry> IceServers,
        [property: JsonPropertyName("ttl_seconds")] int TtlSeconds);

    private sealed record IceServerEntry(
        [property: JsonPropertyName("urls")] string[] Urls,
        [property: JsonPropertyName("username")] string Username,
        [property: JsonPropertyName("credential")] string Credential);
}
