using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Core.Policy;

/// <summary>
/// The tunnel policy in force: who may do each tunnel operation, which tunnels are locked, and
/// the refresh, update and installation settings, with the serial and dates of the signed copy
/// it came from.
/// </summary>
public sealed record TunnelPolicy
{
    /// <summary>The audience of each operation, by the operation's wire name.</summary>
    public required IReadOnlyDictionary<string, string> Rules { get; init; }

    /// <summary>The names of the tunnels that may be neither edited nor deleted, normalised.</summary>
    public IReadOnlyList<string> LockedTunnels { get; init; } = Array.Empty<string>();

    /// <summary>Minutes between two refreshes of the remote policy.</summary>
    public int RefreshMinutes { get; init; } = 60;

    public UpdatePolicy Updates { get; init; } = UpdatePolicy.Default;

    public InstallationPolicy Installation { get; init; } = InstallationPolicy.Empty;

    /// <summary>Whether several tunnels may be connected at the same time.</summary>
    public bool MultiSite { get; init; }

    /// <summary>The serial of the signed policy; <c>null</c> for an unsigned one.</summary>
    public long? Serial { get; init; }

    public DateTimeOffset? IssuedAt { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>No policy: everyone may do everything.</summary>
    public static TunnelPolicy Default { get; } = WithAudience(PolicyAudiences.Everyone);

    /// <summary>The policy of a client whose policy could not be verified: nobody may do anything.</summary>
    public static TunnelPolicy Restrictive { get; } = WithAudience(PolicyAudiences.Nobody);

    /// <summary>
    /// The audience of <paramref name="operation"/>; an operation the policy does not name is
    /// open to nobody.
    /// </summary>
    public string AudienceOf(string operation)
        => Rules.TryGetValue(operation, out var audience) ? audience : PolicyAudiences.Nobody;

    /// <summary>Whether a lock names the tunnel, by its identifier or by its display name.</summary>
    public bool IsLocked(string id, string? displayName)
        => LockedTunnels.Any(entry => TunnelDisplayName.AreSame(entry, id)
            || (displayName is not null && TunnelDisplayName.AreSame(entry, displayName)));

    private static TunnelPolicy WithAudience(string audience)
        => new() { Rules = TunnelOperations.All.ToDictionary(operation => operation, _ => audience, StringComparer.Ordinal) };
}
