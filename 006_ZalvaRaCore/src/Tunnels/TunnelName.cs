using System.Text.RegularExpressions;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// The tunnel identifier: the name the service, the file on disk and the interface go by.
/// 1 to <see cref="Length"/> characters from [A-Za-z0-9_=+.-], the tunnel-id grammar
/// <see cref="TunnelIdGenerator"/> derives identifiers in.
/// </summary>
public static partial class TunnelName
{
    /// <summary>The longest identifier.</summary>
    public const int Length = 32;

    // Anchor at both ends with \z to avoid the .NET '$' ignoring trailing "\n".
    [GeneratedRegex(@"^[A-Za-z0-9_=+.-]{1,32}\z", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex Pattern();

    public static bool IsValid(string? value) =>
        value is not null && Pattern().IsMatch(value);
}
