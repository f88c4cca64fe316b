/*
 * Groups the list, import, new and remove tunnel subcommands, each built from the same CliContext,
 * under one "tunnel" command that sets no action of its own.
 */
using System.CommandLine;

namespace ZalvaRa.Cli.Commands;

internal static class TunnelCommand
{
    public static Command Create(CliContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var command = new Command("tunnel", context.Text.Get("Command_Tunnel"));
        command.Add(TunnelListCommand.Create(context));
        command.Add(TunnelImportCommand.Create(context));
        command.Add(TunnelNewCommand.Create(context));
        command.Add(TunnelRemoveCommand.Create(context));
        return command;
    }
}
