namespace ZalvaRa.Core.Updates;

/// <summary>What the local updater is asking about, and is prepared to accept.</summary>
/// <param name="Platform">The family the manifest must carry.</param>
/// <param name="Architecture">The hardware architecture, matched exactly.</param>
/// <param name="Channel">The only release line the updater will follow.</param>
/// <param name="InstalledVersion">The version already on the machine.</param>
/// <param name="AllowedHosts">The fixed, non-empty host allow-list for artifact addresses.</param>
public sealed record UpdateTarget(
    string Platform,
    string Architecture,
    string Channel,
    SemanticVersion InstalledVersion,
    IReadOnlyCollection<string> AllowedHosts);
