namespace ZalvaRa.Packaging.Publishing;

/// <summary>
/// The outcome of one write.
/// </summary>
public sealed record DestinationWriteResult(string Status, DestinationSnapshot Snapshot = null)
{
    /// <summary>Only <c>"written"</c> is a success; every other status is a failure.</summary>
    public bool Succeeded => Status == "written";
}
