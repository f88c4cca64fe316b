namespace ZalvaRa.Service.Device;

/// <summary>
/// The delays of the device link: how often the device syncs, how it backs off after a failure,
/// and how long a wrong installation key makes the next try wait.
/// </summary>
public static class DeviceSchedule
{
    /// <summary>The time between two syncs of a linked device.</summary>
    public static readonly TimeSpan SyncInterval = TimeSpan.FromHours(6);

    /// <summary>The longest wait after wrong keys.</summary>
    public static readonly TimeSpan MaxKeyAttemptDelay = TimeSpan.FromHours(1);

    /// <summary>How long after its wait ended a caller's count of wrong keys is forgotten.</summary>
    public static readonly TimeSpan KeyAttemptsForgottenAfter = TimeSpan.FromDays(1);

    /// <summary>
    /// The wait after the <paramref name="failures"/>-th wrong key: 2 s, doubling with each
    /// further one, up to <see cref="MaxKeyAttemptDelay"/>.
    /// </summary>
    public static TimeSpan KeyAttemptDelay(int failures) =>
        TimeSpan.FromSeconds(Math.Min(Math.Pow(2, Math.Clamp(failures, 1, 32)), MaxKeyAttemptDelay.TotalSeconds));

    /// <summary>
    /// The wait before the next sync after <paramref name="failures"/> failed ones in a row: one
    /// minute, doubling, up to <see cref="SyncInterval"/>.
    /// </summary>
    public static TimeSpan RetryDelay(int failures) =>
        TimeSpan.FromMinutes(Math.Min(Math.Pow(2, Math.Clamp(failures, 1, 32) - 1), SyncInterval.TotalMinutes));
}
