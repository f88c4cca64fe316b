using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Updates;

/// <summary>
/// A strict semantic version (major.minor.patch, with optional pre-release and build parts),
/// parsed and compared by NuGet.Versioning, with the two spellings the updater writes.
/// </summary>
public sealed class SemanticVersion : NuGet.Versioning.SemanticVersion
{
    private SemanticVersion(NuGet.Versioning.SemanticVersion version)
        : base(version)
    {
    }

    /// <summary>The full spelling, pre-release and build metadata included.</summary>
    public string Text => ToFullString();

    /// <summary>Only major.minor.patch, the form an installer's product version takes.</summary>
    public string CoreText => $"{Major}.{Minor}.{Patch}";

    public static bool TryParse(string? value, [NotNullWhen(true)] out SemanticVersion? version)
    {
        version = value is not null && NuGet.Versioning.SemanticVersion.TryParse(value, out var parsed)
            ? new SemanticVersion(parsed)
            : null;
        return version is not null;
    }

    public static new SemanticVersion Parse(string value)
        => new(NuGet.Versioning.SemanticVersion.Parse(value));
}
