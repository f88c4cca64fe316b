using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Device;

/// <summary>
/// The bearer token the server gives a linked device. It is stored as ASCII with a <c>|</c>
/// after it, so only printable ASCII other than <c>|</c> and space is accepted.
/// </summary>
public sealed class DeviceToken
{
    /// <summary>The longest token accepted.</summary>
    public const int MaxLength = 4096;

    private DeviceToken(string value) => Value = value;

    /// <summary>The token as sent in the authorization header.</summary>
    public string Value { get; }

    public static bool TryParse(string? value, [NotNullWhen(true)] out DeviceToken? token)
    {
        token = value is { Length: > 0 and <= MaxLength } && value.All(character => character is > ' ' and < '\u007F' and not '|')
            ? new DeviceToken(value)
            : null;
        return token is not null;
    }

    /// <summary>Never the token itself.</summary>
    public override string ToString() => "****";
}
