// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData) on every OS but
// Windows, with only what DeviceIdentity and DpapiTrustStore call. It hands on to ASP.NET Core
// Data Protection and the current user's key ring; foreign or tampered data throws
// CryptographicException, as DPAPI does.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0
}

public static class ProtectedData
{
    private static readonly IDataProtectionProvider Provider = DataProtectionProvider.Create("InternetMouse");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy, scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy, scope).Unprotect(encryptedData);

    private static IDataProtector Protector(byte[]? optionalEntropy, DataProtectionScope scope) =>
        Provider.CreateProtector(scope.ToString(), Convert.ToBase64String(optionalEntropy ?? []));
}
