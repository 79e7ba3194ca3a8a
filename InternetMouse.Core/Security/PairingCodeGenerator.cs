using System.Security.Cryptography;
using System.Text;

namespace InternetMouse.Core.Security;

public sealed class PairingCodeGenerator
{
    private const string Chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public const int CodeLength = 8;
    public const int DefaultExpirationSeconds = 300;
    public const int MaxAttempts = 5;

    private string? _currentCode;
    private DateTime _expiresAt;
    private int _attempts;

    public string Generate()
    {
        var bytes = RandomNumberGenerator.GetBytes(CodeLength);
        var chars = new StringBuilder(CodeLength + 1);
        for (int i = 0; i < CodeLength; i++)
        {
            if (i == 4) chars.Append('-');
            chars.Append(Chars[bytes[i] % Chars.Length]);
        }
        _currentCode = chars.ToString();
        _expiresAt = DateTime.UtcNow.AddSeconds(
            Math.Clamp(ExpirationSeconds, 60, 3600));
        _attempts = 0;
        return _currentCode;
    }

    public bool Validate(string code)
    {
        _attempts++;
        if (_attempts > MaxAttempts) return false;
        if (_currentCode is null || DateTime.UtcNow > _expiresAt) return false;
        var normalized = code.Replace("-", "").ToUpperInvariant();
        var expected = _currentCode.Replace("-", "");
        return normalized == expected;
    }

    public void Invalidate() => _currentCode = null;

    public TimeSpan RemainingTime =>
        _currentCode is not null ? _expiresAt - DateTime.UtcNow : TimeSpan.Zero;

    public int ExpirationSeconds { get; set; } = DefaultExpirationSeconds;
}
