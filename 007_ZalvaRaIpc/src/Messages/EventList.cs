namespace ZalvaRa.Ipc.Messages;

/// <summary>A page of the machine event journal, newest first.</summary>
/// <param name="Events">
/// Newest first. Empty when there are no events.
/// </param>
/// <param name="HasMore">
/// True when older events exist beyond this page; pass the last element's <c>Sequence</c>
/// as the next request's <c>BeforeSequence</c>.
/// </param>
public sealed record EventList
{
    /// <summary>
    /// Upper bound on Events in one reply, ten times the request cap of EventListRequest.MaxLimit.
    /// </summary>
    public const int MaxEvents = 500;

    public IReadOnlyList<JournalEvent> Events { get; init; } = [];
    /// <summary>
    /// When true, the last event's Sequence becomes the next BeforeSequence; false ends paging.
    /// </summary>
    public bool HasMore { get; init; }
}
