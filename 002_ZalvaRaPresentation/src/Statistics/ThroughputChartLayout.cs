/*
 * Maps the newest throughput samples of one direction onto chart coordinates, right-aligned so the
 * latest point sits at the right edge, with Y measured down from the top so higher rates draw
 * higher.
 */
namespace ZalvaRa.Presentation.Statistics;

public readonly record struct ChartPoint(double X, double Y);

public static class ThroughputChartLayout
{
    public static IReadOnlyList<ChartPoint> Layout(
        IReadOnlyList<ThroughputPoint> points,
        double peakBytesPerSecond,
        double width,
        double height,
        bool sent)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0 || !IsDrawable(width) || !IsDrawable(height))
        {
            return [];
        }
        // Only the last Capacity samples are drawn; older ones are skipped.
        var visibleCount = Math.Min(points.Count, ThroughputSeries.Capacity);
        var firstVisible = points.Count - visibleCount;
        // Spacing depends on Capacity, not on the sample count, so with a width of 590 points sit
        // 10 apart and a short series fills only the right side.
        var spacing = width / (ThroughputSeries.Capacity - 1);
        var peak = double.IsFinite(peakBytesPerSecond) && peakBytesPerSecond > 0 ? peakBytesPerSecond : 0;
        var result = new List<ChartPoint>(visibleCount);
        for (var offset = 0; offset < visibleCount; offset++)
        {
            var point = points[firstVisible + offset];
            var value = sent ? point.SentBytesPerSecond : point.ReceivedBytesPerSecond;
            // The rate is clamped to 0..1 of the peak; a missing, non-finite or non-positive peak
            // puts every point on the bottom edge.
            var ratio = peak > 0 && double.IsFinite(value) ? Math.Clamp(value / peak, 0d, 1d) : 0;
            var x = width - (visibleCount - 1 - offset) * spacing;
            result.Add(new ChartPoint(Math.Max(0, x), height - ratio * height));
        }
        return result;
    }

    private static bool IsDrawable(double length) => double.IsFinite(length) && length > 0;
}
