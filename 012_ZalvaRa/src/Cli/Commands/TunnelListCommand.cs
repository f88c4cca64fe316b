/*
 * Builds the "list" subcommand. Its action passes the gateway's tunnel list straight to CliOutput,
 * which writes it as text or JSON, and returns exit code 0 once that call succeeds.
 */
using System.CommandLine;

namespace ZalvaRa.Cli.Commands;

/// <summary>"tunnel list": the tunnels the service holds, the active one marked.</summary>
internal static class TunnelListCommand
{
    public static Command Create(CliContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var list = new Command("list", context.Text.Get("Command_TunnelList"));
        list.SetAction((parseResult, cancellationToken) => context.RunAsync(
            parseResult,
            async (gateway, output, token) =>
            {
                output.WriteTunnelList(await gateway.ListTunnelsAsync(token).ConfigureAwait(false));
                return 0;
            },
            cancellationToken));
        return list;
    }
}
