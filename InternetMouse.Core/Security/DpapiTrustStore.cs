using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace InternetMouse.Core.Security;

public sealed class TrustedDevice
{
    public required string DeviceId { get; init; }
    public required string DisplayName { get; init; }
    public required string Fingerprint { get; init; }
    public required byte[] PublicKey { get; init; }
    public DateTime PairedAt { get; init; }
    public DateTime? LastConnectedAt { get; init; }
}

public sealed class DpapiTrustStore
{
    private readonly string _storePath;

    public DpapiTrustStore(string? storePath = null)
    {
        var dir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "InternetMouse");
        Directory.CreateDirectory(dir);
        _storePath = storePath ?? Path.Combine(dir, "trusted_devices.dat");
    }

    /// <param name="throwOnError">Set by the changes that save the list, so an unreadable store is not overwritten.</param>
    public IReadOnlyList<TrustedDevice> LoadAll(bool throwOnError = false)
    {
        if (!File.Exists(_storePath)) return [];
        try
        {
            var encrypted = File.ReadAllBytes(_storePath);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<List<TrustedDevice>>(decrypted) ?? [];
        }
        catch when (!throwOnError) { return []; }
    }

    public void SaveAll(IEnumerable<TrustedDevice> devices)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(devices.ToList());
        var encrypted = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_storePath, encrypted);
    }

    public void AddDevice(TrustedDevice device)
    {
        var list = LoadAll(throwOnError: true).ToList();
        list.RemoveAll(d => d.DeviceId == device.DeviceId);
        list.Add(device);
        SaveAll(list);
    }

    public void RemoveDevice(string deviceId)
    {
        var list = LoadAll(throwOnError: true).Where(d => d.DeviceId != deviceId).ToList();
        SaveAll(list);
    }

    public void Clear() => SaveAll([]);

    public void TouchLastConnected(string deviceId, string? displayName = null)
    {
        var list = LoadAll(throwOnError: true).ToList();
        var idx = list.FindIndex(d => d.DeviceId == deviceId);
        if (idx < 0) return;
        var existing = list[idx];
        list[idx] = new TrustedDevice
        {
            DeviceId = existing.DeviceId,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? existing.DisplayName : displayName,
            Fingerprint = existing.Fingerprint,
            PublicKey = existing.PublicKey,
            PairedAt = existing.PairedAt,
            LastConnectedAt = DateTime.UtcNow
        };
        SaveAll(list);
    }

    public int RemoveInactive(TimeSpan olderThan)
    {
        var cutoff = DateTime.UtcNow - olderThan;
        var list = LoadAll(throwOnError: true).ToList();
        var before = list.Count;
        list.RemoveAll(d => (d.LastConnectedAt ?? d.PairedAt) < cutoff);
        SaveAll(list);
        return before - list.Count;
    }

    public TrustedDevice? FindByFingerprint(string fingerprint) =>
        LoadAll().FirstOrDefault(d => string.Equals(d.Fingerprint, fingerprint,
            StringComparison.OrdinalIgnoreCase));

    public TrustedDevice? FindByDeviceId(string deviceId) =>
        LoadAll().FirstOrDefault(d => string.Equals(d.DeviceId, deviceId,
            StringComparison.OrdinalIgnoreCase));

    public bool IsRevoked(string deviceId) => false;
}
