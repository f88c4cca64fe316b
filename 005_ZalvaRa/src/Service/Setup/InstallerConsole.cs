using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// Console presentation for the installer binary: single-line log records and ASCII
/// rendering of every other character in the output.
/// </summary>
public static class InstallerConsole
{
    public static ILoggerFactory CreateLoggerFactory()
    {
        if (Console.Out is not AsciiEscapingWriter)
        {
            Console.SetOut(new AsciiEscapingWriter(Console.Out));
            Console.SetError(new AsciiEscapingWriter(Console.Error));
        }

        // Timestamps are written as hours, minutes and seconds only, followed by a space.
        return LoggerFactory.Create(builder => builder.AddSimpleConsole(options =>
        {
            options.SingleLine = true;
            options.TimestampFormat = "HH:mm:ss ";
            options.ColorBehavior = Microsoft.Extensions.Logging.Console.LoggerColorBehavior.Disabled;
        }));
    }

    /// <summary>
    /// Keeps printable ASCII, tab, line feed and carriage return; every other character
    /// becomes its six-character \uXXXX escape, upper-cased.
    /// </summary>
    public static string Escape(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new StringBuilder(value.Length);
        foreach (char character in value)
        {
            // Space through '~' (0x20 to 0x7E) plus tab, LF and CR pass through unchanged; DEL and
            // everything else gets escaped.
            if (character is ' ' or '\t' or '\n' or '\r' ||
                (character > ' ' && character <= '~'))
            {
                builder.Append(character);
            }
            else
            {
                builder.Append(CultureInfo.InvariantCulture, $"\\u{(int)character:X4}");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// A writer that escapes everything it passes on, so every character leaving the
    /// process through the console is ASCII.
    /// </summary>
    private sealed class AsciiEscapingWriter : TextWriter
    {
        private readonly TextWriter _inner;

        public AsciiEscapingWriter(TextWriter inner) => _inner = inner;

        public override Encoding Encoding => Encoding.ASCII;

        /// <summary>
        /// Each char is escaped alone, so a surrogate pair written one char at a time gives the
        /// same output as the string overload.
        /// </summary>
        public override void Write(char value) => _inner.Write(Escape(value.ToString()));

        public override void Write(string? value)
        {
            if (value is not null)
            {
                _inner.Write(Escape(value));
            }
        }

        public override void Write(char[] buffer, int index, int count) =>
            Write(new string(buffer, index, count));

        /// <summary>
        /// A null line is passed on unchanged so the inner writer still ends the line.
        /// </summary>
        public override void WriteLine(string? value) =>
            _inner.WriteLine(value is null ? null : Escape(value));

        public override void Flush() => _inner.Flush();
    }
}
