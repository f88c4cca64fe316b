using ZalvaRa.Core.Policy;
using ZalvaRa.Platform.Ipc;
using ZalvaRa.Service.Policy;

namespace ZalvaRa.Service.Ipc;

/// <summary>
/// Authorization for the caller channel. Commands carry no caller identity, so access is
/// decided here from the connected peer.
/// </summary>
public static class CallerAuthorization
{
    /// <summary>
    /// Whether the peer may read a tunnel's name and configuration at all: reading requires an
    /// interactive peer or an elevated one.
    /// </summary>
    public static bool CanRead(IpcPeer peer)
    {
        ArgumentNullException.ThrowIfNull(peer);
        // Either flag is enough, so an elevated non-interactive peer such as a service may also
        // read.
        return peer.IsInteractive || peer.IsAdministrator;
    }

    /// <summary>
    /// Whether the peer may perform <paramref name="operation"/>.
    ///
    /// <para>Two checks apply in order, and neither alone is sufficient.</para>
    ///
    /// <para>First the device policy: a device that does not allow manual tunnels refuses every
    /// operation other than viewing details.
    ///
    /// Second the tunnel's own policy, which decides who is asking. An operation whose audience
    /// is everyone is open to an interactive or elevated peer; one whose audience is
    /// administrators is open only to an elevated peer.</para>
    /// </summary>
    public static bool Can(string operation, IpcPeer peer, DevicePolicy device, TunnelPolicy policy) =>
        Check(operation, peer, device, policy) is null;

    /// <summary>
    /// The refusal reason for an operation, or <c>null</c> when the peer may perform it.
    /// </summary>
    public static string? Check(
        string operation, IpcPeer peer, DevicePolicy device, TunnelPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(policy);

        // The device gate runs before the audience lookup, so a tunnel policy cannot reopen what
        // the device closed. Only "viewDetails" passes this gate.
        if (!device.ManualTunnelsAllowed && operation != "viewDetails")
        {
            return "policy_denied";
        }

        // An audience other than these two is refused as a policy denial.
        return policy.AudienceOf(operation) switch
        {
            "everyone" => peer.IsInteractive || peer.IsAdministrator ? null : "forbidden",
            "administrators" => peer.IsAdministrator ? null : "forbidden",
            _ => "policy_denied",
        };
    }

    /// <summary>
    /// Operation audience plus the per-tunnel lock gate, or <c>null</c> when the caller may act.
    ///
    /// Separate from <see cref="Check"/> because locking applies only to editing and deleting
    /// a tunnel.
    /// </summary>
    public static string? CheckTunnel(
        string operation, IpcPeer peer, DevicePolicy device, TunnelPolicy policy,
        string id, string displayName)
    {
        ArgumentNullException.ThrowIfNull(policy);

        // Any audience refusal wins over the lock check, so a caller without access gets that
        // reason and not "tunnel_locked".
        if (Check(operation, peer, device, policy) is { } audience)
        {
            return audience;
        }
        if (operation is not ("edit" or "delete"))
        {
            return null;
        }
        // Both the id and the display name are passed, so either may be what the lock set names.
        return policy.IsLocked(id, displayName) ? "tunnel_locked" : null;
    }
}
