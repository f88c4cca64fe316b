using System.Globalization;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace ZalvaRa.Service.Logging;

/// <summary>
/// Renders each Serilog event with <see cref="SecretRedactor"/> applied to the finished
/// text, so a tunnel key in a log message, an exception message, or a property never
/// reaches the file. The inner formatter renders <see cref="OutputTemplate"/> with the
/// invariant culture.
/// </summary>
public sealed class SecretRedactingFormatter : ITextFormatter
{
    public const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// The invariant culture keeps timestamps and numbers in one form across machines.
    /// </summary>
    private readonly MessageTemplateTextFormatter _inner =
        new(OutputTemplate, CultureInfo.InvariantCulture);

    public void Format(LogEvent logEvent, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // Rendering into a buffer first means redaction sees the whole line, including the
        // exception text, before anything reaches the output.
        using var buffer = new StringWriter(CultureInfo.InvariantCulture);
        _inner.Format(logEvent, buffer);
        output.Write(SecretRedactor.Redact(buffer.ToString()));
    }
}
