using ZalvaRa.Cli.Ipc;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Cli;

/// <summary>Finds the one tunnel a typed name stands for, by its display name or its id.</summary>
internal static class TunnelReference
{
    public static async Task<(TunnelSummary? Tunnel, CliError? Error)> ResolveAsync(
        IServiceGateway gateway, string name, CliText text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(text);
        var list = await gateway.ListTunnelsAsync(cancellationToken).ConfigureAwait(false);
        // The service compares ids and display names without regard to case, and so does this.
        var matches = list.Tunnels
            .Where(tunnel => string.Equals(tunnel.DisplayName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(tunnel.Id, name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return matches.Count switch
        {
            1 => (matches[0], null),
            0 => (null, CliErrors.Local("not_found", 5, text.Format("Tunnel_NotFound", name))),
            _ => (null, CliErrors.Local("ambiguous", 2, text.Format("Tunnel_Ambiguous", name))),
        };
    }
}
