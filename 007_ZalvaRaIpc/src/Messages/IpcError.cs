namespace ZalvaRa.Ipc.Messages;

/// <summary>
/// Error envelope returned to the client when a request fails.
/// </summary>
public sealed record IpcError
{
    /// <summary>Stable machine-readable code.</summary>
    public required string Code { get; init; }

    /// <summary>The daemon's supported version, when reported.</summary>
    public int? SupportedVersion { get; init; }

    /// <summary>Optional per-field issues for precise error rendering on the client.</summary>
    public IReadOnlyList<ValidationIssue>? Issues { get; init; }
}
