namespace ZalvaRa.Core.Updates;

/// <summary>What the client must do about an offer it has accepted as genuine.</summary>
/// <param name="InstallNow">
/// The tunnel is down, or the deadline has passed: the package may be installed in this cycle.
/// </param>
/// <param name="Deadline">
/// The instant granted to the user: the first sighting plus the notice or deferral.
/// </param>
/// <param name="Mandatory">Whether the update is mandatory.</param>
public sealed record UpdatePlan(bool InstallNow, DateTimeOffset Deadline, bool Mandatory);

/// <summary>How often the local updater may consult the backend, and when it may use the package.</summary>
public static class UpdatePlanner
{
    /// <summary>The wait after the first failure, doubled after each further one.</summary>
    public static readonly TimeSpan FirstRetryDelay = TimeSpan.FromMinutes(5);

    /// <summary>Once the quick attempts are used up, a failed install waits this long.</summary>
    public static readonly TimeSpan SlowRetryDelay = TimeSpan.FromHours(24);

    /// <summary>After this many failed quick installs, the retry slows.</summary>
    public const int MaxQuickInstallAttempts = 3;

    /// <summary>
    /// Decides whether the package may be lifted and installed in this cycle.
    ///
    /// An update installs as soon as the tunnel is down, and at the deadline otherwise: it never
    /// waits for the tunnel forever. The deadline is the mandatory notice for a mandatory update
    /// and the optional deferral for any other.
    /// </summary>
    public static UpdatePlan Plan(bool mandatory, DateTimeOffset firstSeenAt, bool tunnelConnected,
        TimeSpan mandatoryNotice, TimeSpan optionalDeferral, DateTimeOffset now)
    {
        // A mandatory update counts from the mandatory notice, any other from the optional
        // deferral; both start at the first sighting, not at issue.
        var notice = mandatory ? mandatoryNotice : optionalDeferral;
        var deadline = firstSeenAt + notice;
        // A down tunnel installs at once whatever the deadline; a connected one waits until now
        // reaches the deadline, so the deadline itself already qualifies.
        return new UpdatePlan(InstallNow: !tunnelConnected || now >= deadline, Deadline: deadline, Mandatory: mandatory);
    }

    /// <summary>
    /// The next consultation: ninety to a hundred and ten per cent of the interval, so a fleet
    /// launched together does not check together.
    /// </summary>
    public static TimeSpan NextCheckDelay(TimeSpan interval, double random)
        => interval * (0.90 + (0.20 * Math.Clamp(random, 0, 1)));

    /// <summary>
    /// Wait after the given number of consecutive failures: five minutes, doubling, capped at the
    /// interval.
    /// </summary>
    public static TimeSpan RetryDelay(int consecutiveFailures, TimeSpan interval)
    {
        // The first failure maps to zero doublings; capping at 16 keeps 2^16 times five minutes
        // well inside the tick range, and zero or negative counts give five minutes.
        var doublings = Math.Clamp(consecutiveFailures - 1, 0, 16);
        var delay = TimeSpan.FromTicks((long)(FirstRetryDelay.Ticks * Math.Pow(2, doublings)));
        // Example: four failures give 5 × 2^3 = 40 minutes, unless the interval is shorter.
        return delay < interval ? delay : interval;
    }

    /// <summary>The wait before the next install attempt, which slows down after repeated failures.</summary>
    public static TimeSpan InstallRetryDelay(int failedAttempts, TimeSpan interval)
        => failedAttempts < MaxQuickInstallAttempts ? RetryDelay(failedAttempts, interval) : SlowRetryDelay;
}
