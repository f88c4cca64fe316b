namespace ZalvaRa.Core.Updates;

/// <summary>
/// Unsigned update-manifest document: the claims about one release artifact.
/// </summary>
/// <remarks>
/// Field meanings:
/// <list type="bullet">
///   <item><description><c>Version</c> – semantic version the artifact installs (for example <c>1.7.4</c> or <c>1.8.0-beta.1</c>).</description></item>
///   <item><description><c>Platform</c> and <c>Architecture</c> – the host the artifact targets.</description></item>
///   <item><description><c>Channel</c> – release channel of the artifact.</description></item>
///   <item><description><c>Url</c> – location of the binary.</description></item>
///   <item><description><c>Sha256</c> – SHA-256 of the binary.</description></item>
///   <item><description><c>SizeBytes</c> – byte length of the artifact.</description></item>
///   <item><description><c>MinimumVersion</c> – oldest installed version allowed to take this update, or <c>null</c> for no floor.</description></item>
///   <item><description><c>Mandatory</c> – whether the update is marked as mandatory.</description></item>
///   <item><description><c>IssuedAt</c> / <c>ExpiresAt</c> – validity window.</description></item>
///   <item><description><c>ReleaseNotesUrl</c> – optional link to human-readable notes.</description></item>
/// </list>
/// </remarks>
public sealed record UpdateManifestContent
{
    /// <summary>Creates a manifest document. No validation is done here.</summary>
    public UpdateManifestContent(
        string Version,
        string Platform,
        string Architecture,
        string Channel,
        Uri Url,
        string Sha256,
        long SizeBytes,
        string? MinimumVersion,
        bool Mandatory,
        DateTimeOffset IssuedAt,
        DateTimeOffset ExpiresAt,
        Uri? ReleaseNotesUrl)
    {

        // The constructor accepts any values, so an empty version, a negative size or an expiry
        // before issue reach the record unchanged; checks must happen where the manifest is
        // verified.
        this.Version = Version;
        this.Platform = Platform;
        this.Architecture = Architecture;
        this.Channel = Channel;
        // Url and Sha256 are stored as given; the hash string is not normalised, so any comparison
        // against a computed digest has to settle case and format itself.
        this.Url = Url;
        this.Sha256 = Sha256;
        // SizeBytes is a long so artifacts past 2 GiB fit; zero or negative values are not refused
        // here.
        this.SizeBytes = SizeBytes;
        // A null MinimumVersion means every installed version may take the update, so null and an
        // empty string are not the same claim.
        this.MinimumVersion = MinimumVersion;
        this.Mandatory = Mandatory;
        // IssuedAt and ExpiresAt keep their offsets; comparisons between them use the underlying
        // UTC instant, so 10:00+02:00 equals 08:00Z.
        this.IssuedAt = IssuedAt;
        this.ExpiresAt = ExpiresAt;
        this.ReleaseNotesUrl = ReleaseNotesUrl;
    }

    /// <summary>Semantic version the artifact installs.</summary>
    public string Version { get; init; }

    /// <summary>Target platform identifier.</summary>
    public string Platform { get; init; }

    /// <summary>Target architecture identifier.</summary>
    public string Architecture { get; init; }

    /// <summary>Release channel of the artifact.</summary>
    public string Channel { get; init; }

    /// <summary>Location of the artifact.</summary>
    public Uri Url { get; init; }

    /// <summary>SHA-256 of the artifact.</summary>
    public string Sha256 { get; init; }

    /// <summary>Byte length of the artifact.</summary>
    public long SizeBytes { get; init; }

    /// <summary>Oldest installed version allowed to apply this update, or <c>null</c> for no floor.</summary>
    public string? MinimumVersion { get; init; }

    /// <summary>Mandatory flag; the client decides how to present it.</summary>
    public bool Mandatory { get; init; }

    /// <summary>Instant from which the update is valid.</summary>
    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>Instant after which the update is no longer valid.</summary>
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>Optional link to human-readable release notes.</summary>
    public Uri? ReleaseNotesUrl { get; init; }

    /// <summary>Deconstructs the document into its fields.</summary>
    public void Deconstruct(
        out string Version,
        out string Platform,
        out string Architecture,
        out string Channel,
        out Uri Url,
        out string Sha256,
        out long SizeBytes,
        out string? MinimumVersion,
        out bool Mandatory,
        out DateTimeOffset IssuedAt,
        out DateTimeOffset ExpiresAt,
        out Uri? ReleaseNotesUrl)
    {
        // The out parameters follow the constructor's parameter order, so positional
        // deconstruction lines up with positional construction; reordering one without the other
        // swaps same-typed fields silently.
        Version = this.Version;
        Platform = this.Platform;
        Architecture = this.Architecture;
        Channel = this.Channel;
        Url = this.Url;
        Sha256 = this.Sha256;
        SizeBytes = this.SizeBytes;
        MinimumVersion = this.MinimumVersion;
        Mandatory = this.Mandatory;
        IssuedAt = this.IssuedAt;
        ExpiresAt = this.ExpiresAt;
        ReleaseNotesUrl = this.ReleaseNotesUrl;
    }
}
