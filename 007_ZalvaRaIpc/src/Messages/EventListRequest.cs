namespace ZalvaRa.Ipc.Messages;

/// <summary>Cursor + limit for a page of the machine event journal.</summary>
/// <param name="BeforeSequence">
/// Return events with <c>Sequence &lt; BeforeSequence</c>. Omit for the newest page.
/// </param>
/// <param name="Limit">Page size, 1–<see cref="MaxLimit"/>. Omit for the daemon default.</param>
public sealed record EventListRequest
{
    /// <summary>
    /// Upper bound for Limit; a request page never holds more than 50 events even though a reply
    /// allows up to MaxEvents.
    /// </summary>
    public const int MaxLimit = 50;

    /// <summary>
    /// Exclusive cursor: the event with this Sequence is not returned again.
    /// </summary>
    public long? BeforeSequence { get; init; }
    public int? Limit { get; init; }
}
