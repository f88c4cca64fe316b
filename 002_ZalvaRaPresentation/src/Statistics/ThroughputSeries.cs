/*
 * Turns cumulative received and sent byte counters into a rolling window of at most Capacity
 * per-second rate points, which the chart and its peak scaling read. Each Add measures against the
 * baseline from the last accepted call. Reset, the first call, a counter going backwards or a
 * clock going backwards only sets a new baseline.
 */
namespace ZalvaRa.Presentation.Statistics;

public sealed record ThroughputPoint(double ReceivedBytesPerSecond, double SentBytesPerSecond);

public sealed class ThroughputSeries
{
    public const int Capacity = 60;
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMilliseconds(500);

    private readonly List<ThroughputPoint> _points = new(Capacity);
    private DateTimeOffset? _lastAt;
    private long _lastReceived;
    private long _lastSent;

    public IReadOnlyList<ThroughputPoint> Points => _points;

    public ThroughputPoint? Latest => _points.Count == 0 ? null : _points[^1];

    /// <summary>
    /// The peak takes both directions, so both charts share one vertical scale.
    /// </summary>
    public double Peak => _points.Count == 0
        ? 0
        : _points.Max(point => Math.Max(point.ReceivedBytesPerSecond, point.SentBytesPerSecond));

    public void Reset()
    {
        _points.Clear();
        _lastAt = null;
        _lastReceived = 0;
        _lastSent = 0;
    }

    /// <summary>
    /// Adds a rate sample from two monotonic byte counter observations. Counter resets establish a new baseline
    /// without creating a point. Missed sampling intervals fill the span with the constant average observed rate.
    /// </summary>
    public int Add(DateTimeOffset at, long receivedBytes, long sentBytes)
    {
        if (_lastAt is not { } previousAt || receivedBytes < _lastReceived || sentBytes < _lastSent || at < previousAt)
        {
            SetBaseline(at, receivedBytes, sentBytes);
            return 0;
        }
        var elapsed = at - previousAt;
        // A gap that is too short is dropped without moving the baseline, so its bytes are counted
        // in the next accepted sample.
        if (elapsed < MinimumInterval)
        {
            return 0;
        }
        var seconds = elapsed.TotalSeconds;
        var point = new ThroughputPoint(
            (receivedBytes - _lastReceived) / seconds,
            (sentBytes - _lastSent) / seconds);
        // One copy of the point is added per elapsed second, rounded: 2.5 s gives 3, 0.6 s gives
        // 1, and any gap of 60 s or more is capped at 60.
        var sampleCount = Math.Clamp((int)Math.Round(seconds, MidpointRounding.AwayFromZero), 1, Capacity);
        for (var index = 0; index < sampleCount; index++)
        {
            // The oldest point goes first, so the list never grows past Capacity.
            if (_points.Count == Capacity)
            {
                _points.RemoveAt(0);
            }
            _points.Add(point);
        }
        SetBaseline(at, receivedBytes, sentBytes);
        return sampleCount;
    }

    private void SetBaseline(DateTimeOffset at, long receivedBytes, long sentBytes)
    {
        _lastAt = at;
        _lastReceived = receivedBytes;
        _lastSent = sentBytes;
    }
}
