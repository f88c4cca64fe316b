namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>
/// What the caller learned from checking a signed date: all four refusals stop
/// the delivery, they differ only in what the caller says about it.
/// </summary>
public enum TrustedClockStatus
{
    /// <summary>
    /// The only status that lets the delivery go on.
    /// </summary>
    Accepted,

    LocalClockAhead,

    ServerClockAhead,

    ServerClockBehind,

    OutOfRange,
}
