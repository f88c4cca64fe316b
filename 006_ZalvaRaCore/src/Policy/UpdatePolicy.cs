using ZalvaRa.Core.Updates;

namespace ZalvaRa.Core.Policy;

/// <summary>
/// Updates behaviour a signed policy can set.
/// </summary>
public sealed record UpdatePolicy
{
    /// <summary>Check cadence when no policy sets one.</summary>
    public const int DefaultCheckIntervalHours = 6;

    /// <summary>Lowest accepted cadence.</summary>
    public const int MinCheckIntervalHours = 1;

    /// <summary>Highest accepted cadence.</summary>
    public const int MaxCheckIntervalHours = 24;

    /// <summary>Default delay for non-mandatory releases.</summary>
    public const int DefaultDeferHours = 24;

    /// <summary>Lowest defer — <c>0</c> means immediate.</summary>
    public const int MinDeferHours = 0;

    /// <summary>Upper bound on defer (three days).</summary>
    public const int MaxDeferHours = 72;

    /// <summary>Grace window before a mandatory fetch or install.</summary>
    public const int DefaultMandatoryNoticeMinutes = 15;

    /// <summary>Lowest mandatory notice — <c>0</c> means immediate.</summary>
    public const int MinMandatoryNoticeMinutes = 0;

    /// <summary>Upper bound on mandatory notice (one hour).</summary>
    public const int MaxMandatoryNoticeMinutes = 60;

    /// <summary>The update channel followed.</summary>
    public string Channel { get; init; } = "stable";

    /// <summary>Check cadence, between <see cref="MinCheckIntervalHours"/> and <see cref="MaxCheckIntervalHours"/>.</summary>
    public int CheckIntervalHours { get; init; } = DefaultCheckIntervalHours;

    /// <summary>Deferral window for non-mandatory releases.</summary>
    public int DeferHours { get; init; } = DefaultDeferHours;

    /// <summary>Grace window for mandatory releases.</summary>
    public int MandatoryNoticeMinutes { get; init; } = DefaultMandatoryNoticeMinutes;

    /// <summary>The values used when no policy sets them.</summary>
    public static UpdatePolicy Default { get; } = new();
}
