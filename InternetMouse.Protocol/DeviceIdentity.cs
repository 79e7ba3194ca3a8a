using System.Security.Cryptography;

namespace InternetMouse.Protocol;

/// <summary>
/// Manages persistent device identity: ECDSA P-256 key pair, device ID, and fingerprint.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    /// <summary>Unique device identifier.</summary>
    public string DeviceId { get; }

    /// <summary>SHA-256 fingerprint of the public key (first 16 hex chars for display).</summary>
    public string Fingerprint { get; }

    /// <summary>ECDSA P-256 private key.</summary>
    public ECDsa PrivateKey { get; }

    /// <summary>ECDSA P-256 public key (SPKI DER).</summary>
    public byte[] PublicKeyBytes { get; }

    private DeviceIdentity(string deviceId, ECDsa privateKey, byte[] publicKeyBytes, string fingerprint)
    {
        DeviceId = deviceId;
        PrivateKey = privateKey;
        PublicKeyBytes = publicKeyBytes;
        Fingerprint = fingerprint;
    }

    /// <summary>Generates a new device identity with a fresh ECDSA P-256 key pair.</summary>
    public static DeviceIdentity GenerateNew()
    {
        var privateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = privateKey.ExportSubjectPublicKeyInfo();
        var fingerprint = ComputeFingerprint(publicKey);
        // A new identity always gets a random GUID as its device id.
        return new DeviceIdentity(Guid.NewGuid().ToString(), privateKey, publicKey, fingerprint);
    }

    /// <summary>Restores a device identity from a protected private key.</summary>
    public static DeviceIdentity FromProtectedKey(string deviceId, byte[] protectedKey)
    {
        // DPAPI with CurrentUser scope means the key can be unprotected only by the same Windows
        // user account that protected it.
        byte[] rawKey = ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser);
        var privateKey = ECDsa.Create();
        // The curve comes from the PKCS#8 data rather than being forced to P-256 here.
        privateKey.ImportPkcs8PrivateKey(rawKey, out _);
        var publicKey = privateKey.ExportSubjectPublicKeyInfo();
        var fingerprint = ComputeFingerprint(publicKey);
        return new DeviceIdentity(deviceId, privateKey, publicKey, fingerprint);
    }

    /// <summary>Exports the private key encrypted with DPAPI.</summary>
    public byte[] ProtectPrivateKey()
    {
        var rawKey = PrivateKey.ExportPkcs8PrivateKey();
        // The key is stored as PKCS#8 wrapped by DPAPI, and FromProtectedKey expects exactly this
        // format.
        return ProtectedData.Protect(rawKey, null, DataProtectionScope.CurrentUser);
    }

    /// <summary>Computes the truncated SHA-256 fingerprint of an SPKI public key.</summary>
    public static string ComputeFingerprint(byte[] publicKey)
    {
        var hash = SHA256.HashData(publicKey);
        // The SHA-256 hex string is 64 characters. Keeping the first 16 covers the first 8 bytes
        // of the hash, in lowercase.
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    /// <summary>Exports the public key in SPKI format for ECDH.</summary>
    public byte[] ExportPublicKeyForEcdh()
    {
        // Only the public point Q is copied, so the exported ECDH key matches the ECDSA public
        // key.
        var privateParams = PrivateKey.ExportParameters(includePrivateParameters: false);
        using var ecdh = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = privateParams.Q
        });
        return ecdh.PublicKey.ExportSubjectPublicKeyInfo();
    }

    /// <summary>Creates an ECDiffieHellman instance from our private key for shared secret derivation.</summary>
    public ECDiffieHellman CreateEcdhFromPrivate()
    {
        // The private scalar D is exported here. Callers own the returned instance and must
        // dispose it.
        var privateParams = PrivateKey.ExportParameters(includePrivateParameters: true);
        return ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = privateParams.Q,
            D = privateParams.D
        });
    }

    public void Dispose()
    {
        PrivateKey.Dispose();
    }
}
