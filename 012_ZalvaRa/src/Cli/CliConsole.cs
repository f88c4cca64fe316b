namespace ZalvaRa.Cli;

/// <summary>The standard streams the commands read and write; <see cref="Standard"/> is the process's own.</summary>
internal sealed class CliConsole(TextReader input, TextWriter output, TextWriter error, bool isInputRedirected)
{
    public static CliConsole Standard { get; } = new(Console.In, Console.Out, Console.Error, Console.IsInputRedirected);

    public TextReader Input { get; } = input;

    public TextWriter Output { get; } = output;

    public TextWriter Error { get; } = error;

    public bool IsInputRedirected { get; } = isInputRedirected;
}
