/*
 * Builds the "remove" subcommand. TunnelReference first resolves the typed name against the
 * service's current list, and only then is the service asked to delete by the resolved tunnel's
 * id. A name that matches no tunnel, or more than one, ends the command with that error's exit
 * code, and no delete call is made.
 */
using System.CommandLine;

namespace ZalvaRa.Cli.Commands;

/// <summary>"tunnel remove &lt;name&gt;": deletes one tunnel, named as "connect" names it.</summary>
internal static class TunnelRemoveCommand
{
    public static Command Create(CliContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var nameArgument = new Argument<string>(context.Text.Get("HelpName_TunnelName"))
        {
            Description = context.Text.Get("Argument_TunnelName"),
        };

        var remove = new Command("remove", context.Text.Get("Command_TunnelRemove"));
        remove.Add(nameArgument);
        remove.SetAction((parseResult, cancellationToken) => context.RunAsync(
            parseResult,
            async (gateway, output, token) =>
            {
                var (tunnel, error) = await TunnelReference.ResolveAsync(
                    gateway,
                    parseResult.GetRequiredValue(nameArgument),
                    context.Text,
                    token).ConfigureAwait(false);
                if (error is not null)
                {
                    return output.WriteError(error);
                }

                // The service deletes by id; an active tunnel is disconnected first.
                var remaining = await gateway.DeleteTunnelAsync(tunnel!.Id, token).ConfigureAwait(false);
                // The remaining list the delete returns is shown only in JSON, together with the
                // removed id. Text mode just names the removed tunnel.
                output.WriteTunnelRemoved(tunnel, remaining);
                return 0;
            },
            cancellationToken));
        return remove;
    }
}
