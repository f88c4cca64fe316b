using System.CommandLine;
using ZalvaRa.Cli.Ipc;
using ZalvaRa.Cli.Output;
using ZalvaRa.Ipc.Client;

namespace ZalvaRa.Cli;

/// <summary>
/// What every command shares: the texts, the console, the global <c>--json</c> option, and a run
/// that opens the service gateway, maps its failures and closes it again.
/// </summary>
internal sealed class CliContext(CliText text, CliConsole console, Func<IServiceGateway> gateways)
{
    public CliText Text { get; } = text;

    public CliConsole Console { get; } = console;

    /// <summary>Recursive, so it is taken after any command: <c>tunnel list --json</c>.</summary>
    public Option<bool> Json { get; } = new("--json") { Description = text.Get("Option_Json"), Recursive = true };

    public CliOutput CreateOutput(ParseResult parseResult) => new(Console, Text, parseResult.GetValue(Json));

    /// <summary>
    /// Runs <paramref name="body"/> on a new gateway and returns its exit code. A refusal of the
    /// service, or a service that can't be reached, ends on its mapped error; Ctrl+C on exit 130.
    /// </summary>
    public async Task<int> RunAsync(
        ParseResult parseResult,
        Func<IServiceGateway, CliOutput, CancellationToken, Task<int>> body,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(body);
        var output = CreateOutput(parseResult);
        var gateway = gateways();
        await using (gateway.ConfigureAwait(false))
        {
            try
            {
                return await body(gateway, output, cancellationToken).ConfigureAwait(false);
            }
            catch (IpcClientException ex)
            {
                return output.WriteError(CliErrors.FromCode(ex.Code, Text, ex.Error?.Issues));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return output.WriteError(CliErrors.Local("cancelled", 130, Text.Get("Error_Cancelled")));
            }
        }
    }
}
