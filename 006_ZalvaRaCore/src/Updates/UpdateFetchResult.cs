namespace ZalvaRa.Core.Updates;

/// <summary>
/// The outcome of fetching a manifest or a package: the bytes, or why there are none.
/// </summary>
/// <param name="Content">The manifest bytes; <c>null</c> on failure and for a download written to a stream.</param>
/// <param name="Failure">Why the fetch failed, or <see cref="UpdateFetchFailure.None"/>.</param>
/// <param name="Detail">A log-safe description of the failure.</param>
public sealed record UpdateFetchResult(byte[]? Content, UpdateFetchFailure Failure, string? Detail)
{
    /// <summary>The server answered that nothing is published there (HTTP 404).</summary>
    public bool NotPublished { get; init; }

    /// <summary>Whether the fetch brought what was asked for.</summary>
    public bool Succeeded => Failure == UpdateFetchFailure.None && !NotPublished;

    public static UpdateFetchResult Success(byte[]? content = null) => new(content, UpdateFetchFailure.None, null);

    public static UpdateFetchResult Fail(UpdateFetchFailure failure, string detail) => new(null, failure, detail);

    /// <summary>Nothing is published at the address.</summary>
    public static UpdateFetchResult Unpublished(string detail) => new(null, UpdateFetchFailure.HttpStatus, detail) { NotPublished = true };
}
