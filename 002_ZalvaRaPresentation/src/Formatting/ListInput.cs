namespace ZalvaRa.Presentation.Formatting;

public static class ListInput
{
    /// <summary>
    /// Commas, semicolons and whitespace all separate items, e.g. "a, b;c\n d" gives a, b, c, d
    /// with no empty or padded parts.
    /// </summary>
    private static readonly char[] _separators = [',', ';', ' ', '\t', '\r', '\n'];

    /// <summary>Parts of <paramref name="text"/>; empty for null, empty or whitespace.</summary>
    public static IReadOnlyList<string> Split(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? []
            : text.Split(_separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Comma-space joined text, for showing an existing list back in an editor.</summary>
    public static string Join(IEnumerable<string>? values) => string.Join(", ", values ?? Array.Empty<string>());
}
