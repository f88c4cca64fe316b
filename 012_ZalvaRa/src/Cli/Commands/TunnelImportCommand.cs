/*
 * Builds the "import" subcommand. Its action reads a .conf file from disk and passes the text to
 * the service through the gateway that CliContext.RunAsync supplies, then prints the saved tunnel.
 * If the file can't be read, the command ends with a local error and exit code 1, and the service
 * is never called.
 */
using System.CommandLine;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Cli.Commands;

/// <summary>
/// "tunnel import &lt;file&gt; [--name] [--overwrite]": hands a .conf file to the service, under
/// the file's name unless --name gives another.
/// </summary>
internal static class TunnelImportCommand
{
    public static Command Create(CliContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var text = context.Text;
        var fileArgument = new Argument<FileInfo>(text.Get("HelpName_ConfFile")) { Description = text.Get("Argument_ConfFile") };
        var name = new Option<string>("--name") { Description = text.Get("Option_ImportName") };
        var overwrite = new Option<bool>("--overwrite") { Description = text.Get("Option_Overwrite") };

        var import = new Command("import", text.Get("Command_TunnelImport"))
        {
            fileArgument,
            name,
            overwrite
        };
        import.SetAction((parseResult, cancellationToken) => context.RunAsync(
            parseResult,
            async (gateway, output, token) =>
            {
                var file = parseResult.GetRequiredValue(fileArgument);
                string confText;
                try
                {
                    // Only I/O and access errors are caught here. Any other exception,
                    // cancellation through token included, passes on to RunAsync.
                    confText = await File.ReadAllTextAsync(file.FullName, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return output.WriteError(CliErrors.Local("file_unreadable", 1, text.Format("Error_FileUnreadable", file.FullName)));
                }

                // For a file named office.conf with no --name, the display name sent is "office".
                // Overwrite is false unless --overwrite is given.
                var details = await gateway.ImportTunnelAsync(new ImportTunnelRequest
                {
                    DisplayName = parseResult.GetValue(name) ?? Path.GetFileNameWithoutExtension(file.Name),
                    ConfText = confText,
                    Overwrite = parseResult.GetValue(overwrite),
                }, token).ConfigureAwait(false);
                // An import makes no pre-shared key, so null is passed and only the service's
                // details and warnings are printed.
                output.WriteTunnelSaved(details, null);
                return 0;
            },
            cancellationToken));
        return import;
    }
}
