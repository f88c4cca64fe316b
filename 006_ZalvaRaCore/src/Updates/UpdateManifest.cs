namespace ZalvaRa.Core.Updates;

/// <summary>
/// A manifest whose signatures, target, addresses, digest, size and dates have been verified.
/// </summary>
public sealed record UpdateManifest(
    SemanticVersion Version,
    string Platform,
    string Architecture,
    string Channel,
    Uri Url,
    string Sha256,
    long SizeBytes,
    SemanticVersion? MinimumVersion,
    bool Mandatory,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    Uri? ReleaseNotesUrl,
    string KeyId)
{
    /// <summary>The address of the package's detached signature, on an allowed host.</summary>
    public Uri? ArtifactSignatureUrl { get; init; }

    /// <summary>
    /// Whether the update is mandatory for <paramref name="installed"/>: it says so, or the
    /// installed version is below its minimum.
    /// </summary>
    public bool IsMandatoryFor(SemanticVersion installed)
    {
        ArgumentNullException.ThrowIfNull(installed);
        return Mandatory || (MinimumVersion is not null && installed < MinimumVersion);
    }
}
