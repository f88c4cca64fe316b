/*
 * Builds the "support" command with two subcommands. "send" gets diagnostics consent and an
 * optional message, then asks the gateway supplied by CliContext.RunAsync to upload diagnostics.
 * "contact" prints support details taken from the assembly's metadata attributes. After the
 * upload, send turns the returned receipt into localized text through MessageOf and sets the exit
 * code from the receipt.
 */
using System.CommandLine;
using System.Globalization;
using System.Reflection;
using ZalvaRa.Cli.Ipc;
using ZalvaRa.Cli.Output;
using ZalvaRa.Cli.Output.Json;
using ZalvaRa.Core.Diagnostics;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Cli.Commands;

internal static class SupportCommand
{
    /// <summary>
    /// The only value --message accepts; it means the message text is read from standard input.
    /// </summary>
    public const string StandardInput = "-";

    public static Command Create(CliContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var text = context.Text;
        var message = new Option<string>("--message") { Description = text.Get("Option_SupportMessage") };
        var consent = new Option<bool>("--consent") { Description = text.Get("Option_SupportConsent") };

        var send = new Command("send", text.Get("Command_SupportSend"))
        {
            message,
            consent
        };
        send.SetAction((parseResult, cancellationToken) =>
            context.RunAsync(parseResult, async (gateway, output, token) =>
            {
                var supplied = parseResult.GetValue(message);
                // Any other --message value fails with usage code 2, so message text can only come
                // from standard input.
                if (supplied is not null && !string.Equals(supplied, StandardInput, StringComparison.Ordinal))
                    return output.WriteError(CliErrors.Local("usage", 2, text.Get("Usage_SupportMessage")));
                if (!parseResult.GetValue(consent))
                {
                    // Without --consent, a prompt cannot be answered when input is redirected, so
                    // the command fails with code 2 instead.
                    if (context.Console.IsInputRedirected)
                        return output.WriteError(CliErrors.Local("usage", 2, text.Get("Usage_SupportConsentRequired")));
                    context.Console.Error.WriteLine(text.Format("Support_ConsentText", DiagnosticUpload.RetentionDays));
                    // A declined prompt exits with code 130. Consent is settled before standard
                    // input is read for the message, so these early returns leave that input
                    // unread.
                    if (!Confirm(context))
                        return output.WriteError(CliErrors.Local("cancelled", 130, text.Get("Support_Declined")));
                }

                // Standard input is read only when --message - was given. The text is cut to
                // MaxMessageLength before trimming, and whitespace-only text is sent as null.
                var userMessage = supplied is null ? null : await context.Console.Input.ReadToEndAsync(token).ConfigureAwait(false);
                if (userMessage is not null && userMessage.Length > DiagnosticUpload.MaxMessageLength)
                    userMessage = userMessage[..DiagnosticUpload.MaxMessageLength];
                var receipt = await gateway.SendDiagnosticsAsync(new DiagnosticsRequest
                {
                    Consent = true,
                    ConsentTextId = "diagnostics-upload",
                    ConsentVersion = "1",
                    UserMessage = string.IsNullOrWhiteSpace(userMessage) ? null : userMessage.Trim(),
                    Locale = CultureInfo.CurrentUICulture.Name,
                    Source = "service"
                }, token).ConfigureAwait(false);
                output.WriteDiagnosticsReceipt(receipt, MessageOf(text, receipt));
                // Exit code 0 only when the receipt carries a reference; any other receipt returns
                // 1.
                return receipt.Reference is null ? 1 : 0;
            }, cancellationToken));

        var contact = new Command("contact", text.Get("Command_SupportContact"));
        contact.SetAction(parseResult =>
        {
            // Contact skips RunAsync and the gateway and only writes metadata held in this
            // assembly.
            context.CreateOutput(parseResult).WriteSupportContact(ContactOf(typeof(SupportCommand).Assembly));
            return 0;
        });

        return new Command("support", text.Get("Command_Support"))
        {
            send,
            contact
        };
    }

    /// <summary>
    /// Maps a receipt code to localized text, and unknown codes fall back to Diag_Failed. A missing
    /// RetryAfterSeconds becomes 60, so a rate-limited receipt without it is formatted with 60. A
    /// missing host or reference shows as "-".
    /// </summary>
    internal static string MessageOf(CliText text, DiagnosticsReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(receipt);
        var seconds = receipt.RetryAfterSeconds ?? 60;
        var host = receipt.Host ?? "-";
        return receipt.Code switch
        {
            "diag_sent" => text.Format("Diag_Sent", receipt.Reference ?? "-"),
            "diag_too_large" => text.Get("Diag_TooLarge"),
            "diag_unsupported" => text.Get("Diag_Unsupported"),
            "diag_invalid" => text.Get("Diag_Invalid"),
            "diag_rate_limited" => text.Format("Diag_RateLimited", seconds),
            "diag_quota" => text.Format("Diag_Quota", seconds),
            "diag_certificate" => text.Format("Diag_Certificate", host),
            "diag_network" => text.Format("Diag_Network", host),
            "diag_unavailable" => text.Get("Diag_Unavailable"),
            _ => text.Get("Diag_Failed")
        };
    }

    /// <summary>
    /// Writes the prompt to standard error and reads one line, and end of input counts as an empty
    /// answer. The answer is matched case-insensitively against the semicolon-separated
    /// Prompt_YesAnswers entries. Empty entries are dropped, so an empty answer never confirms.
    /// </summary>
    private static bool Confirm(CliContext context)
    {
        context.Console.Error.Write(context.Text.Get("Prompt_SupportConsent"));
        var response = context.Console.Input.ReadLine()?.Trim() ?? string.Empty;
        return context.Text.Get("Prompt_YesAnswers").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Contains(response, StringComparer.OrdinalIgnoreCase);
    }

    internal static SupportContactOutput ContactOf(Assembly assembly) => new()
    {
        Url = Metadata(assembly, "ZalvaRa.SupportUrl"),
        Email = Metadata(assembly, "ZalvaRa.SupportEmail"),
        Phone = Metadata(assembly, "ZalvaRa.SupportPhone"),
        PhoneTollFree = Metadata(assembly, "ZalvaRa.SupportPhoneTollFree")
    };

    /// <summary>
    /// Reads only non-inherited AssemblyMetadataAttribute values. A repeated key takes its last
    /// value, and a null or empty value yields null.
    /// </summary>
    private static string? Metadata(Assembly assembly, string key) =>
        assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .LastOrDefault(attribute => attribute.Key == key)?.Value is { Length: > 0 } value
            ? value
            : null;
}
