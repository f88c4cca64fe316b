/*
 * Record pairing a file string with a read-only list of key ids; both must be set at construction.
 */
using System.Collections.Generic;

namespace ZalvaRa.Cli.Output.Json;

internal sealed record UpdateKeysCheckedOutput
{
    public required string File { get; init; }
    public required IReadOnlyList<string> KeyIds { get; init; }
}
