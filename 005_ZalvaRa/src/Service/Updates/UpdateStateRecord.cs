namespace ZalvaRa.Service.Updates;

/// <summary>What the updater remembers between two passes on this computer.</summary>
public sealed record UpdateStateRecord
{
    /// <summary>The latest issue time the updater has ever seen from the feed.</summary>
    public DateTimeOffset? HighestIssuedAt { get; init; }

    /// <summary>When the feed was last checked.</summary>
    public DateTimeOffset? LastCheckAt { get; init; }

    /// <summary>The last time the updater reached the feed and used its answer.</summary>
    public DateTimeOffset? LastSuccessAt { get; init; }

    /// <summary>Why the last check failed, when it did.</summary>
    public string? LastErrorCode { get; init; }

    /// <summary>How many checks in a row could not reach the feed.</summary>
    public int ConsecutiveCheckFailures { get; init; }

    /// <summary>The offer the installation delay is counted from.</summary>
    public string? OfferVersion { get; init; }

    /// <summary>When that offer was first seen.</summary>
    public DateTimeOffset? OfferFirstSeenAt { get; init; }

    /// <summary>The version whose installation failed last.</summary>
    public string? AttemptVersion { get; init; }

    /// <summary>When that installation failed.</summary>
    public DateTimeOffset? AttemptAt { get; init; }

    /// <summary>How many times in a row that same version has failed.</summary>
    public int FailedInstallations { get; init; }

    /// <summary>The earliest time the updater may try again for <see cref="AttemptVersion"/>.</summary>
    public DateTimeOffset? NextInstallAt { get; init; }
}
