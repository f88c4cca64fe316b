namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>Whether a package satisfies what its manifest promised; any null field is not asserted and not checked.</summary>
public sealed record PackageExpectations(long? SizeBytes, string? Sha256, string? ProductVersion, Guid? UpgradeCode);
