namespace ZalvaRa.Service.Policy;

/// <summary>The tunnel policy in force, resolved from the policy store.</summary>
public interface ITunnelPolicyProvider
{
    /// <summary>Raised when the rules a caller can observe changed.</summary>
    event EventHandler<PolicySnapshot>? Changed;

    /// <summary>The policy last resolved.</summary>
    PolicySnapshot Current { get; }

    /// <summary>Resolves the policy again when its files changed or the cached result is old.</summary>
    Task<PolicySnapshot> RefreshAsync(CancellationToken cancellationToken);

    /// <summary>Makes the next refresh resolve again, whatever the files say.</summary>
    void Invalidate();
}
