namespace ZalvaRa.Ipc.Messages;

/// <summary>Одна проблема в профиле.</summary>
public sealed record ValidationIssue
{
    public required string Field { get; init; }

    public required string Code { get; init; }

    /// <summary>
    /// Null when the issue is not tied to a line of the profile text.
    /// </summary>
    public int? Line { get; init; }

    /// <summary>Ключ парсера в проблеме парсинга — отсутствует у семантических проблем.</summary>
    public string? Key { get; init; }

    /// <summary>True у предупреждений.</summary>
    public bool IsWarning { get; init; }
}
