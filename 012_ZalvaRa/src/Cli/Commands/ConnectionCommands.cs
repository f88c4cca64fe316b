/*
 * Builds the "connect" and "disconnect" CLI commands. Each action passes a delegate to
 * context.RunAsync, which supplies a gateway, an output writer and a token, and uses the integer
 * the delegate returns as its result. Connect resolves the typed tunnel name before asking the
 * gateway to connect by id.
 */
using System;
using System.CommandLine;
using System.Threading.Tasks;
using ZalvaRa.Cli.Ipc;
using ZalvaRa.Cli.Output;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Cli.Commands;

internal static class ConnectionCommands
{
    public static Command CreateConnect(CliContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var nameArgument = new Argument<string>(context.Text.Get("HelpName_TunnelName"))
        {
            Description = context.Text.Get("Argument_TunnelName"),
        };

        var connect = new Command("connect", context.Text.Get("Command_Connect"));
        connect.Add(nameArgument);
        connect.SetAction((parseResult, cancellationToken) => context.RunAsync(
            parseResult,
            async (gateway, output, token) =>
            {
                // Resolution yields either a tunnel or an error, so the later tunnel! relies on
                // error being null here.
                var (tunnel, error) = await TunnelReference.ResolveAsync(
                    gateway,
                    parseResult.GetRequiredValue(nameArgument),
                    context.Text,
                    token).ConfigureAwait(false);
                if (error is not null)
                {
                    return output.WriteError(error);
                }

                var state = await gateway.ConnectAsync(tunnel!.Id, token).ConfigureAwait(false);
                // Ordinal, case-sensitive match: only an exact "failed" status is treated as
                // failure, and any other status is reported as connected.
                if (string.Equals(state.Status, "failed", StringComparison.Ordinal))
                {
                    // A failed state without its own error code falls back to "tunnel_failed".
                    return output.WriteError(CliErrors.FromCode(state.ErrorCode ?? "tunnel_failed", context.Text, null));
                }

                output.WriteConnected(state);
                return 0;
            },
            cancellationToken));
        return connect;
    }

    public static Command CreateDisconnect(CliContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var disconnect = new Command("disconnect", context.Text.Get("Command_Disconnect"));
        disconnect.SetAction((parseResult, cancellationToken) => context.RunAsync(
            parseResult,
            async (gateway, output, token) =>
            {
                // Takes no tunnel argument, and returns 0 whatever state comes back.
                var state = await gateway.DisconnectAsync(token).ConfigureAwait(false);
                output.WriteDisconnected(state);
                return 0;
            },
            cancellationToken));
        return disconnect;
    }
}
