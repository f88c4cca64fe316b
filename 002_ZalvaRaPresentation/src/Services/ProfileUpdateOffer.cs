namespace ZalvaRa.Presentation.Services;

/// <summary>
/// A base configuration update the user has been offered. Shown once per update, acted on once.
/// </summary>
/// <param name="Serial">The configuration revision being offered - dismissing is keyed on it.</param>
/// <param name="NoticeId">The seen-ledger id shared by every device of the company.</param>
/// <param name="InterruptsTunnel">Whether updating briefly interrupts the tunnel.</param>
public sealed record ProfileUpdateOffer(
    long Serial,
    long NoticeId,
    bool InterruptsTunnel);
