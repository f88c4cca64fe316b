/*
 * Entry point of the command-line tool. It reads the vendor profile from the assembly and builds a
 * CliContext from it. The context gets a named-pipe stream factory with a
 * ServicePipeServerVerifier for the service's name, and the gateway is passed as a factory rather
 * than an instance. The command line is then parsed and run by InvokeAsync.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using ZalvaRa.Cli.Commands;
using ZalvaRa.Cli.Ipc;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Windows.Ipc;

namespace ZalvaRa.Cli;

internal static class Program
{
    public static Task<int> Main(string[] args)
    {
        var vendor = VendorProfile.FromAssembly(typeof(Program).Assembly);
        var pipes = new NamedPipeStreamFactory(vendor.PipeName, new ServicePipeServerVerifier(vendor.ServiceName));
        var context = new CliContext(new CliText(), CliConsole.Standard, () => new IpcServiceGateway(pipes));
        return InvokeAsync(context, args);
    }

    /// <summary>Parses <paramref name="args"/> against the root command and runs the command found.</summary>
    internal static Task<int> InvokeAsync(CliContext context, string[] args)
    {
        var root = new RootCommand(context.Text.Get("Command_Root"))
        {
            context.Json,
            ConnectionCommands.CreateConnect(context),
            ConnectionCommands.CreateDisconnect(context),
            TunnelCommand.Create(context),
            SupportCommand.Create(context)
        };
        var parseResult = root.Parse(args);
        // A command line that doesn't parse is a usage error: exit code 2, as the commands' own.
        if (parseResult.Action is ParseErrorAction)
        {
            // All parse errors are joined into one message, one per line, and written through
            // CliOutput. They therefore follow --json like the commands' errors, instead of going
            // through System.CommandLine's own parse-error output.
            var message = string.Join(Environment.NewLine, parseResult.Errors.Select(error => error.Message));
            return Task.FromResult(context.CreateOutput(parseResult).WriteError(CliErrors.Local("usage", 2, message)));
        }
        // Anything System.CommandLine writes itself, such as help, goes to the context's console
        // writers.
        return parseResult.InvokeAsync(new InvocationConfiguration { Output = context.Console.Output, Error = context.Console.Error });
    }
}
