/*
 * Applies edits to a stored destination list with optimistic concurrency. Change reads a snapshot
 * and clones every destination so the callback edits a private copy. It then writes the copy back
 * guarded by the snapshot's stamp, and retries after a short random sleep when the store answers
 * "conflict". Add, Update, Patch and Remove each pass Change a callback that returns a status
 * string to stop without writing, or null to ask for the write.
 */
namespace ZalvaRa.Packaging.Publishing;

public sealed class DestinationBook
{
    /// <summary>
    /// Caps the retry loop and is also the exclusive upper bound of the backoff, so each sleep
    /// lasts 2 to 19 ms.
    /// </summary>
    public const int MaxAttempts = 20;

    private readonly IDestinationStore _store;

    public DestinationBook(IDestinationStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    public DestinationWriteResult Change(Func<List<PublishDestination>, string?> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var before = _store.Read();
            if (!before.IsReadable)
            {
                return new DestinationWriteResult("unreadable");
            }

            // Cloning keeps the callback from mutating objects held by the read result, so a
            // rejected or retried attempt starts from unmodified data.
            var list = before.Destinations.Select(destination => destination.Clone()).ToList();
            // The callback can run once per attempt, up to 20 times, so any effect it has outside
            // the list repeats on each retry.
            var rule = change(list);
            if (rule is not null)
            {
                // Only a "written" status carries back the snapshot that was read; every other
                // early status carries none.
                return new DestinationWriteResult(rule, rule == "written" ? before : null);
            }

            if (list.Count > DestinationSerializer.MaxDestinations)
            {
                return new DestinationWriteResult("too_many");
            }

            // The stamp lets the store refuse the write with "conflict" if another writer changed
            // the list after the read; any other status ends the loop.
            var result = _store.Write(list, before.Stamp);
            if (result.Status != "conflict")
            {
                return result;
            }

            Thread.Sleep(Random.Shared.Next(2, MaxAttempts));
        }

        // Reached only after 20 consecutive conflicts.
        return new DestinationWriteResult("conflict");
    }

    public DestinationWriteResult Add(PublishDestination destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        return Change(list =>
        {
            if (list.Any(existing => existing.Id == destination.Id))
            {
                return "modified";
            }

            list.Add(destination.Clone());
            return null;
        });
    }

    public DestinationWriteResult Update(PublishDestination original, PublishDestination updated)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(updated);
        return Change(list =>
        {
            // Stored settings must still equal the caller's original, so a change made by another
            // writer is reported as "modified" instead of being overwritten.
            var index = list.FindIndex(existing => existing.Id == original.Id);
            if (index < 0)
            {
                return "missing";
            }
            if (!list[index].HasSameSettings(original))
            {
                return "modified";
            }

            list[index] = updated.Clone();
            return null;
        });
    }

    public DestinationWriteResult Patch(Guid id, Func<PublishDestination, string?> patch)
    {
        ArgumentNullException.ThrowIfNull(patch);
        return Change(list =>
        {
            var destination = list.Find(existing => existing.Id == id);
            return destination is null ? "missing" : patch(destination);
        });
    }

    public DestinationWriteResult Remove(Guid id)
    {
        // RemoveAll returns the number removed; zero means the id is already absent, which reports
        // "written" without writing.
        return Change(list => list.RemoveAll(existing => existing.Id == id) > 0 ? null : "written");
    }
}
