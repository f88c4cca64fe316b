namespace ZalvaRa.Service.Setup;

/// <summary>
/// The parsed and validated form of an <c>--import-config</c> request, in one of the two modes.
/// Persisting needs a protected connection name; <see cref="PackageOnly"/> instead demands the
/// connection come inside the file, whose name then becomes the package name.
/// </summary>
/// <param name="SourcePath">Path to the file to import.</param>
/// <param name="Name">Connection name to store the record under, or <c>null</c> when the package carries it.</param>
/// <param name="Connect">Connect after importing. This may mean queueing a pending request for the agent rather than connecting directly.</param>
/// <param name="AllowUnsigned">Skip the embedded signing key. For self-built test tunnels only.</param>
/// <param name="PackageOnly">MSI path: the file's connection entry is the connection; the name stays unset.</param>
/// <param name="StoreInstallKey">MSI path: make the file's embedded installation key the profile's and the login identity.</param>
public sealed record ConfigImportOptions(
    string SourcePath,
    string? Name,
    bool Connect,
    bool AllowUnsigned,
    bool PackageOnly = false,
    bool StoreInstallKey = false);
