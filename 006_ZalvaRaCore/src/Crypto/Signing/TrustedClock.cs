using System.Text.Json;

namespace ZalvaRa.Core.Crypto.Signing;

/// <summary>The state a trusted clock carries between readings.</summary>
/// <param name="SignedFloor">
/// The greatest <c>issuedAt</c> of any command this device has signature-verified.
/// </param>
/// <param name="ReferenceFloor">
/// The greatest reference time a server date reading has produced.
/// </param>
public sealed record TrustedClockState(DateTimeOffset? SignedFloor, DateTimeOffset? ReferenceFloor);

/// <summary>One clock reading and the state it produced.</summary>
/// <param name="Status">Whether the reading was trusted.</param>
/// <param name="State">
/// The state to keep using; unchanged when the server date was out of range,
/// too far ahead, or regressed.
/// </param>
/// <param name="ReferenceTime">
/// The later of the floor and the server date, or <c>null</c> when the server
/// date was out of range, too far ahead, or regressed.
/// </param>
public sealed record TrustedClockReading(
    TrustedClockStatus Status,
    TrustedClockState State,
    DateTimeOffset? ReferenceTime)
{
    /// <summary>Whether the reading was trusted.</summary>
    public bool IsAccepted => Status == TrustedClockStatus.Accepted;
}

/// <summary>
/// Keeps a floor of trusted time that only moves forward, from
/// signature-verified commands and from server dates checked against the
/// device clock.
/// </summary>
public static class TrustedClock
{
    /// <summary>
    /// How far a server date may fall behind the floor before the reading is
    /// refused, and how much further than the allowed server lead the device
    /// clock may run ahead of a server date before drift is reported.
    /// </summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How far a server date may exceed this device's own clock at all.
    /// </summary>
    public static readonly TimeSpan DefaultMaxServerAhead = TimeSpan.FromMinutes(15);

    /// <summary>The largest value <see cref="DefaultMaxServerAhead"/> may be raised to.</summary>
    public static readonly TimeSpan MaxServerAheadLimit = TimeSpan.FromDays(1);

    /// <summary>A clock state with nothing observed yet.</summary>
    public static TrustedClockState Initial() => new(null, null);

    /// <summary>
    /// The greatest trusted time the state holds, or <c>null</c> before anything
    /// was observed.
    /// </summary>
    public static DateTimeOffset? Floor(TrustedClockState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return Latest(state.SignedFloor, state.ReferenceFloor);
    }

    /// <summary>Observes a server date using the default tolerances.</summary>
    public static TrustedClockReading Observe(
        TrustedClockState state,
        DateTimeOffset serverDate,
        DateTimeOffset localUtcNow)
        => Observe(state, serverDate, localUtcNow, DefaultMaxServerAhead);

    /// <summary>Observes a server date.</summary>
    public static TrustedClockReading Observe(
        TrustedClockState state,
        DateTimeOffset serverDate,
        DateTimeOffset localUtcNow,
        TimeSpan maxServerAhead)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxServerAhead, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxServerAhead, MaxServerAheadLimit);

        // Normalised to UTC so the range check and all later differences compare instants, not
        // wall-clock offsets.
        var server = serverDate.ToUniversalTime();

        // Checked first so an out-of-range value is refused before any of
        // the comparisons below.
        if (!SignedDate.IsInRange(server))
        {
            return new TrustedClockReading(TrustedClockStatus.InvalidServerDate, state, null);
        }

        // A server date more than the allowed lead ahead of the device clock is refused outright.
        // With the default 15 minutes, a device at 12:00 rejects a server date of 12:16.
        if (server - localUtcNow > maxServerAhead)
        {
            return new TrustedClockReading(TrustedClockStatus.FutureServerDate, state, null);
        }

        // Taken from both floors, so a signed command can hold back a server date that regresses
        // below it.
        var floor = Floor(state);
        // Only a fall of more than two minutes below the floor is refused. A floor of 12:00
        // accepts 11:59 and refuses 11:57:59. With no floor yet, any date that passed the checks
        // above is accepted.
        if (floor is { } f && f - server > Tolerance)
        {
            return new TrustedClockReading(TrustedClockStatus.RegressedServerDate, state, null);
        }

        // Never null: server always has a value. A server date that is slightly behind the floor
        // leaves the reference at the floor, so the reference never moves back.
        var reference = Latest(floor, server)!.Value;
        // Only the reference floor moves here. The signed floor changes only through
        // RecordVerifiedCommand.
        var nextState = state with
        {
            ReferenceFloor = Latest(state.ReferenceFloor, reference)
        };

        // Drift is reported but the state still advances. With the defaults, a device clock more
        // than 17 minutes ahead of the server date counts as drift.
        var drift = localUtcNow - server > maxServerAhead + Tolerance;

        return new TrustedClockReading(
            drift ? TrustedClockStatus.DriftExceeded : TrustedClockStatus.Accepted,
            nextState,
            reference);
    }

    /// <summary>
    /// Advances the signed floor for a command that has been
    /// signature-verified. This is the only way the signed floor moves
    /// forward, so a server-supplied date can never enter it.
    /// </summary>
    public static TrustedClockState RecordVerifiedCommand(
        TrustedClockState state,
        VerifiedRemoteCommand command)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);

        // Latest keeps the floor monotonic, so an older verified command leaves it unchanged.
        return state with
        {
            SignedFloor = Latest(state.SignedFloor, command.IssuedAt.ToUniversalTime())
        };
    }

    private static DateTimeOffset? Latest(DateTimeOffset? first, DateTimeOffset? second)
    {
        // A null on either side means nothing was observed on that side, so the other value is
        // returned as it is. When the values are equal, first is kept.
        if (first is null) return second;
        if (second is not null && first.Value < second.Value) return second;
        return first;
    }
}

/// <summary>
/// The outcome of a trusted clock reading. Only a reading that advances past
/// the range, future and regression checks changes the stored state.
/// </summary>
public enum TrustedClockStatus
{
    /// <summary>The server date is acceptable.</summary>
    Accepted = 0,

    /// <summary>
    /// The device clock is ahead of the server date by more than the allowed
    /// server lead plus the tolerance.
    /// </summary>
    DriftExceeded = 1,

    /// <summary>The date is too far ahead of this device's own clock to take seriously.</summary>
    FutureServerDate = 2,

    /// <summary>The date is older than one this device has already trusted.</summary>
    RegressedServerDate = 3,

    /// <summary>The date is outside the range the signing format accepts.</summary>
    InvalidServerDate = 4
}
