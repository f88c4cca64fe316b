using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Packaging;

/// <summary>
/// Ena težava pri pakiranju — koda sporočila, številka vrstice (0, kadar vrstica ni znana) in argumenti za
/// oblikovanje sporočila.
/// </summary>
public sealed record PackagingIssue(string Code, int LineNumber, IReadOnlyList<string> Arguments)
{
    /// <summary>
    /// Line number 0 means the line is not known.
    /// </summary>
    public static PackagingIssue Create(string code, params string[] arguments) => new(code, 0, arguments);
    public static PackagingIssue AtLine(int lineNumber, string code, params string[] arguments) => new(code, lineNumber, arguments);
}

/// <summary>
/// Tvorniki za <see cref="PackagingResult{T}" />: uspeh z vrednostjo ali neuspeh z vsaj eno težavo.
/// </summary>
public static class PackagingResult
{
    public static PackagingResult<T> Success<T>(T value) where T : class
    {
        ArgumentNullException.ThrowIfNull(value);
        // A success always carries an empty issue list, never null.
        return new PackagingResult<T>(value, Array.Empty<PackagingIssue>());
    }

    public static PackagingResult<T> Failure<T>(IReadOnlyList<PackagingIssue> issues) where T : class
    {
        ArgumentNullException.ThrowIfNull(issues);
        // An empty list is rejected, so every failure carries at least one issue.
        if (issues.Count == 0)
        {
            throw new ArgumentException("A failure needs at least one issue.", nameof(issues));
        }

        return new PackagingResult<T>(null, issues);
    }
}

/// <summary>
/// Izid operacije pakiranja: vrednost ob uspehu, sicer seznam predvidljivih težav.
/// </summary>
public sealed class PackagingResult<T> where T : class
{
    /// <summary>
    /// The constructor is internal so results come only from the PackagingResult factories, which
    /// enforce these rules.
    /// </summary>
    internal PackagingResult(T? value, IReadOnlyList<PackagingIssue> issues)
    {
        Value = value;
        Issues = issues;
    }

    public T? Value { get; }

    public IReadOnlyList<PackagingIssue> Issues { get; }

    [MemberNotNullWhen(true, nameof(Value))]
    public bool IsSuccess => Value is not null;
}
