using ZalvaRa.Core.Policy;

namespace ZalvaRa.Core.Deployment;

/// <summary>
/// The effective managed content of a deployment token: the generated policy
/// (root keys in, locked tunnels from the catalogue) plus the tunnels defined
/// in the token's own catalogue.
/// </summary>
public sealed class DeploymentContent : IDisposable
{
    /// <summary>The generated policy, before the catalogue's locked tunnels are merged in.</summary>
    public required TunnelPolicy Policy { get; init; }

    /// <summary>The catalogue's tunnels, in order.</summary>
    public required IReadOnlyList<DeploymentTunnel> Tunnels { get; init; }

    /// <summary>The accepted policy serial.</summary>
    public required long Serial { get; init; }

    /// <summary>When the generated policy was issued.</summary>
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>When the policy should be considered expired, if set.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    // The token boundary travels with the content, so a locally rebuilt import
    // (copying the catalogue, adding a password) cannot forget that a signed
    // token was signed, nor which deployment it belonged to.
    /// <summary>The token's issuer, if it carried one.</summary>
    public string? Issuer { get; init; }

    /// <summary>The token's identity, if it carried one.</summary>
    public string? TokenId { get; init; }

    /// <summary>Whether the import came from a signed JWT (only then is it pinnable).</summary>
    public bool IsSigned { get; init; }

    /// <summary>The signing JWK thumbprint a pin must match.</summary>
    public string? SignerKeyId { get; init; }

    /// <summary>
    /// The verified signed token, byte for byte, kept so retained secrets can
    /// be wrapped with the installer-held key. Present only for signed tokens.
    /// </summary>
    public string? PolicyToken { get; init; }

    /// <summary>
    /// The policy to enforce: the generated policy's locked tunnels plus every
    /// locked catalogue tunnel not already among them, carrying this content's
    /// serial, issue time and expiry.
    /// </summary>
    public TunnelPolicy EffectivePolicy()
    {
        // The list is copied, so merging never changes the generated policy's own list.
        var locked = new List<string>(Policy.LockedTunnels);
        foreach (var tunnel in Tunnels.Where(t => t.Locked))
        {
            var name = tunnel.Configuration.EffectiveDisplayName;
            // Names are compared with TunnelDisplayName.AreSame rather than by exact string, so a
            // catalogue tunnel whose name matches an entry already present is not added twice.
            if (!locked.Any(entry => ZalvaRa.Core.Tunnels.TunnelDisplayName.AreSame(entry, name)))
            {
                locked.Add(name);
            }
        }

        // The with-expression keeps all other policy members and replaces only the lock list and
        // the token's serial and timing.
        return Policy with
        {
            LockedTunnels = locked,
            Serial = Serial,
            IssuedAt = IssuedAt,
            ExpiresAt = ExpiresAt,
        };
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposing the content disposes every catalogue configuration, so tunnels must not be
        // used after this.
        foreach (var tunnel in Tunnels)
        {
            tunnel.Configuration.Dispose();
        }
    }
}
