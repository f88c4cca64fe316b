using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// The record of commands already run, so that a command delivered more than
/// once runs once.
/// </summary>
public interface IExecutedCommandLog
{
    /// <summary>
    /// Records the identifier; <c>true</c> when it was not known, the command
    /// may run.
    /// </summary>
    ValueTask<bool> TryRecordAsync(string commandId, DateTimeOffset expiresAt, CancellationToken cancellationToken);

    /// <summary>
    /// Each identifier carries the expiry given to TryRecordAsync. referenceTime is the moment the
    /// purge judges those expiries against.
    /// </summary>
    ValueTask PurgeAsync(DateTimeOffset referenceTime, CancellationToken cancellationToken);
}
