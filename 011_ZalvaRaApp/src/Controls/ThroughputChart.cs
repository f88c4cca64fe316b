/*
 * Draws received and sent throughput as two polylines over four horizontal grid lines on a clipped
 * canvas. Points may be any enumerable, but only ThroughputPoint items are drawn. If the
 * collection raises CollectionChanged, the chart subscribes while loaded so each change redraws.
 * Redraw maps the points through ThroughputChartLayout.Layout once per series, passing the sent
 * flag, Peak, the width and a plot height reduced by the stroke thickness. Brush changes only
 * restyle the existing shapes and leave the geometry alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZalvaRa.Presentation.Statistics;

namespace ZalvaRa.App.Controls;

// The detail-window throughput chart: a Canvas of Polyline/Line children, redrawn when the series,
// the peak, the layout size, or the colours change. The shapes are created once; a redraw only
// updates them.
internal sealed class ThroughputChart : Canvas
{
    /// <summary>
    /// A new Points value moves the collection subscription, but only while loaded, and always
    /// redraws.
    /// </summary>
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(IEnumerable), typeof(ThroughputChart),
        new PropertyMetadata(null, OnPointsChanged));

    /// <summary>
    /// Peak only triggers a redraw; how it scales the series is decided by ThroughputChartLayout.
    /// </summary>
    public static readonly DependencyProperty PeakProperty = DependencyProperty.Register(
        nameof(Peak), typeof(double), typeof(ThroughputChart), new PropertyMetadata(0.0, OnLayoutChanged));

    public static readonly DependencyProperty ReceivedBrushProperty = DependencyProperty.Register(
        nameof(ReceivedBrush), typeof(Brush), typeof(ThroughputChart), new PropertyMetadata(null, OnBrushChanged));

    public static readonly DependencyProperty SentBrushProperty = DependencyProperty.Register(
        nameof(SentBrush), typeof(Brush), typeof(ThroughputChart), new PropertyMetadata(null, OnBrushChanged));

    public static readonly DependencyProperty GridBrushProperty = DependencyProperty.Register(
        nameof(GridBrush), typeof(Brush), typeof(ThroughputChart), new PropertyMetadata(null, OnBrushChanged));

    private const int GridLines = 4;
    private const double LineThickness = 2; // DIPs

    private readonly Polyline _received;
    private readonly Polyline _sent;
    private readonly Line[] _grid;
    /// <summary>
    /// The collection currently subscribed to; null while unloaded or when Points does not raise
    /// change notifications.
    /// </summary>
    private INotifyCollectionChanged? _observed;

    public ThroughputChart()
    {
        _received = new Polyline { StrokeThickness = LineThickness, StrokeLineJoin = PenLineJoin.Round };
        // WPF dash lengths are multiples of StrokeThickness, so 3 and 1.5 give 6-DIP dashes with
        // 3-DIP gaps.
        _sent = new Polyline { StrokeThickness = LineThickness, StrokeLineJoin = PenLineJoin.Round, StrokeDashArray = [3, 1.5] };
        _grid = new Line[GridLines];
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        for (var index = 0; index < GridLines; index++)
        {
            _grid[index] = new Line { StrokeThickness = 1 };
            Children.Add(_grid[index]);
        }
        // Child order sets drawing order: grid lines at the back, then the sent line, then
        // received on top.
        Children.Add(_sent);
        Children.Add(_received);
        SizeChanged += (_, _) => Redraw();
        // Subscribing only while loaded stops the collection's event from holding an unloaded
        // chart in memory.
        Loaded += (_, _) => Observe(Points);
        Unloaded += (_, _) => Observe(null);
    }

    public IEnumerable? Points { get => (IEnumerable?)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }

    public double Peak { get => (double)GetValue(PeakProperty); set => SetValue(PeakProperty, value); }

    public Brush? ReceivedBrush { get => (Brush?)GetValue(ReceivedBrushProperty); set => SetValue(ReceivedBrushProperty, value); }

    public Brush? SentBrush { get => (Brush?)GetValue(SentBrushProperty); set => SetValue(SentBrushProperty, value); }

    public Brush? GridBrush { get => (Brush?)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }

    private static void OnPointsChanged(DependencyObject owner, DependencyPropertyChangedEventArgs e)
    {
        var chart = (ThroughputChart)owner;
        // Before load only a redraw happens; the Loaded handler attaches the subscription, so it
        // is never attached twice.
        if (chart.IsLoaded)
        {
            chart.Observe(e.NewValue as IEnumerable);
        }
        chart.Redraw();
    }

    private static void OnLayoutChanged(DependencyObject owner, DependencyPropertyChangedEventArgs e)
        => ((ThroughputChart)owner).Redraw();

    private static void OnBrushChanged(DependencyObject owner, DependencyPropertyChangedEventArgs e)
    {
        // One callback serves all three brush properties, so it reapplies every brush whichever
        // one changed.
        var chart = (ThroughputChart)owner;
        chart._received.Stroke = chart.ReceivedBrush;
        chart._sent.Stroke = chart.SentBrush;
        foreach (var line in chart._grid)
        {
            line.Stroke = chart.GridBrush;
        }
    }

    private void Observe(IEnumerable? points)
    {
        // Detaching first means re-observing the same collection never leaves two handlers
        // attached.
        if (_observed is not null)
        {
            _observed.CollectionChanged -= OnCollectionChanged;
        }
        _observed = points as INotifyCollectionChanged;
        if (_observed is not null)
        {
            _observed.CollectionChanged += OnCollectionChanged;
        }
        Redraw();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();

    private void Redraw()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        for (var index = 0; index < GridLines; index++)
        {
            // For height 100 the lines fall at 24.5, 49.5, 74.5 and 99.5. The half-DIP shift
            // centres each 1-DIP stroke in a pixel row, so it does not straddle two rows.
            var y = Math.Round(height * (index + 1) / GridLines) - 0.5;
            _grid[index].X1 = 0;
            _grid[index].X2 = width;
            _grid[index].Y1 = y;
            _grid[index].Y2 = y;
        }
        // Items that are not ThroughputPoint are skipped, and a null Points gives an empty list,
        // so both polylines end up empty.
        var points = (Points?.OfType<ThroughputPoint>().ToList()) ?? [];
        const double lineInset = LineThickness / 2;
        // Shrinking the plot by the stroke thickness and shifting it down by half of that keeps a
        // 2-DIP stroke inside the clip. For example, height 100 gives plotHeight 98, and layout Y
        // values of 0 and 98 are drawn at 1 and 99.
        var plotHeight = Math.Max(0, height - LineThickness);
        _received.Points = ToPolyline(ThroughputChartLayout.Layout(points, Peak, width, plotHeight, false), lineInset);
        _sent.Points = ToPolyline(ThroughputChartLayout.Layout(points, Peak, width, plotHeight, true), lineInset);
    }

    private static PointCollection ToPolyline(IReadOnlyList<ChartPoint> layout, double inset)
    {
        var polyline = new PointCollection(layout.Count);
        foreach (var point in layout)
        {
            polyline.Add(new Point(point.X, point.Y + inset)); // shift the stroke fully on-plot
        }
        // Each redraw builds new collections, and freezing makes each one read-only so WPF need
        // not track changes to it.
        polyline.Freeze();
        return polyline;
    }
}
