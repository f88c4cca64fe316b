using System;
using System.Text.RegularExpressions;

namespace ZalvaRa.Platform.Tunnel;

/// <summary>
/// Validates tunnel interface names: 1 to 64 characters from [A-Za-z0-9_.$-].
/// </summary>
public static partial class TunnelNameValidator
{
    // Anchor at both ends with \z to avoid the .NET '$' ignoring trailing "\n".
    [GeneratedRegex(@"^[A-Za-z0-9_.$-]{1,64}\z", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex Pattern();

    public static bool IsValid(string? value) =>
        value is not null && Pattern().IsMatch(value);

    public static void ThrowIfInvalid(string? value)
    {
        if (!IsValid(value))
        {
            throw new ArgumentException(
                "Tunnel names must match ^[A-Za-z0-9_.$-]{1,64}$.", nameof(value));
        }
    }
}

/// <summary>6-digit hex color validation.</summary>
public static partial class HexColorValidator
{
    // Anchor at both ends with \z to avoid the .NET '$' ignoring trailing "\n".
    [GeneratedRegex(@"^#[0-9A-Fa-f]{6}\z", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex Pattern();

    public static bool IsValid(string? value) =>
        value is not null && Pattern().IsMatch(value);
}
