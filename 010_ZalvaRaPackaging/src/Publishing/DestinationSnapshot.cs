using System.Security.Cryptography;

namespace ZalvaRa.Packaging.Publishing;

/// <summary>
/// An observation of a publish destination: the entries it holds and a stamp of its content.
/// <para><see cref="IsReadable"/> is explicit rather than inferred from the stamp.</para>
/// </summary>
public sealed record DestinationSnapshot(
    IReadOnlyList<PublishDestination> Destinations,
    string Stamp,
    bool IsReadable = true)
{
    /// <summary>
    /// The stamp of a destination that holds no manifest.
    /// </summary>
    public const string MissingStamp = "missing";

    /// <summary>SHA-256, lowercase hex.</summary>
    public static string StampOf(ReadOnlySpan<byte> content) => Convert.ToHexStringLower(SHA256.HashData(content));
}
