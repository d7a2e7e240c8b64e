using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dalvodor.Windows.ClientGate.Charts;

/// <summary>
/// A hand-drawn inline series with its latest value picked out — the shape a KPI
/// tile needs beside its figure. It is drawn here from a <see cref="Polyline"/> and
/// an <see cref="Ellipse"/> rather than adopting a charting dependency for a few
/// hundred pixels of grid.
/// </summary>
internal static class Sparkline
{
    /// <summary>The stroke, at the scale the series reads against.</summary>
    private const double StrokeThickness = 2;

    /// <summary>The latest-value marker's radius — big enough to find at a glance.</summary>
    private const double MarkerRadius = 3.5;

    /// <summary>
    /// A sparkline for the newest <paramref name="series"/>, ordered oldest to newest
    /// and scaled to its own range. With fewer than two points there is no line to
    /// draw, so what is returned is an empty canvas rather than nothing: the tile
    /// beside it keeps its size. The series is cut to its last twelve points — one
    /// tile is not where a long series gets read.
    /// </summary>
    public static FrameworkElement Build(FrameworkElement scope, IReadOnlyList<double> series, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(series);

        // A Grid is used as the canvas, so the trace, the accent and the marker all overlay in its
        // single cell at the requested size.
        var canvas = new Grid { Width = width, Height = height };
        if (series.Count < 2)
        {
            return canvas;
        }

        // Only the last twelve points are kept. For 20 points, Skip(8) leaves indices 8 to 19.
        var newest = series.Count <= 12 ? series : [.. series.Skip(series.Count - 12)];
        var low = newest.Min();
        var high = newest.Max();
        var range = high - low;

        // Scaled to its own range: these KPIs move inside a narrow band, so fixing the
        // range would draw a flat line that looks like a constant rather than a series.
        // A series with no range at all is drawn at mid-height instead.
        double Plot(double value) => range < 1e-9
            ? height / 2
            : height - 2 - ((value - low) / range * (height - 4));

        // Count is at least 2 here, so the divisor is never zero. At width 118 with twelve points,
        // the step is about 10.7.
        var step = width / (newest.Count - 1);
        var points = new PointCollection();
        for (var point = 0; point < newest.Count; point++)
        {
            points.Add(new Point(point * step, Plot(newest[point])));
        }

        var trace = new Polyline
        {
            Points = points,
            StrokeThickness = StrokeThickness,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stroke = ChartPrimitives.Token(scope, "DeEmphasis")
        };
        canvas.Children.Add(trace);

        // The latest stretch carries the accent: the eye should land on where the
        // series stands now, not replay the whole line.
        var recent = new Polyline();
        // These are the last two points, which always exist because of the early return above.
        recent.Points = [points[^2], points[^1]];
        recent.StrokeThickness = StrokeThickness;
        recent.StrokeStartLineCap = PenLineCap.Round;
        recent.StrokeEndLineCap = PenLineCap.Round;
        recent.Stroke = ChartPrimitives.Token(scope, "Accent");
        canvas.Children.Add(recent);

        var marker = new Ellipse { Width = MarkerRadius * 2, Height = MarkerRadius * 2 };
        marker.Fill = ChartPrimitives.Token(scope, "Accent");
        marker.Stroke = ChartPrimitives.Token(scope, "Surface");
        marker.StrokeThickness = StrokeThickness;
        marker.HorizontalAlignment = HorizontalAlignment.Left;
        marker.VerticalAlignment = VerticalAlignment.Top;
        // The margin is offset by the radius so the marker's centre, not its corner, lands on the
        // newest point.
        marker.Margin = new Thickness(points[^1].X - MarkerRadius, points[^1].Y - MarkerRadius, 0, 0);
        canvas.Children.Add(marker);

        return canvas;
    }
}
