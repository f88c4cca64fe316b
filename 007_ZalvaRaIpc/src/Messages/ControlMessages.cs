/*
 * Payload records for a profile-update request, a diagnostics request with consent fields, and a
 * diagnostics receipt.
 */
namespace ZalvaRa.Ipc.Messages;

public sealed record ApplyProfileUpdateRequest
{
    public required long Serial { get; init; }
    public required long NoticeId { get; init; }
    public required bool AcknowledgesInterruption { get; init; }
}

public sealed record DiagnosticsRequest
{
    /// <summary>
    /// Required members must be set in object initializers, and System.Text.Json also rejects JSON
    /// that omits them.
    /// </summary>
    public required bool Consent { get; init; }
    public required string ConsentTextId { get; init; }
    public required string ConsentVersion { get; init; }
    public string? UserMessage { get; init; }
    public string? Locale { get; init; }
    public string? Source { get; init; }
}

public sealed record DiagnosticsReceipt
{
    public required string Code { get; init; }
    public string? Reference { get; init; }
    public int? RetryAfterSeconds { get; init; }
    public string? Host { get; init; }
}
