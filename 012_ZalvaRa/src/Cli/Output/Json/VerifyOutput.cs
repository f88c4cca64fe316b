/*
 * JSON result of a verification: validity flag, error code, detail, and header and claims as
 * strings.
 */
namespace ZalvaRa.Cli.Output.Json;

internal sealed record VerifyOutput
{
    public required bool Valid { get; init; }

    public required string ErrorCode { get; init; }

    public required string Detail { get; init; }

    public required string Header { get; init; }

    public required string Claims { get; init; }
}
