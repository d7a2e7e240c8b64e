/*
 * Draws a histogram of cell counts per capacity range, then an axis row giving the lowest bound,
 * the median and the highest bound. Each bucket gets a slot of equal width with a bottom-aligned
 * column inside it, and the column's height is the bucket's count scaled against the largest
 * count. The column whose range holds the median is filled with the "Accent" brush instead of
 * "Series1". The columns sit in a grid over a baseline hairline, and a second hairline follows the
 * plot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Charts;

internal static class CapacityDistributionChart
{
    private const double PlotHeight = 132.0;
    private const double MinimumColumnWidth = 6.0;

    public static FrameworkElement Build(
        FrameworkElement scope,
        IReadOnlyList<CapacityBucket> buckets,
        int medianMilliampHours,
        double plotWidth)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(buckets);

        // With no buckets there is nothing to scale or label, and the axis code below needs at
        // least one bucket.
        if (buckets.Count == 0)
        {
            return new StackPanel();
        }

        int largest = buckets.Max(bucket => bucket.Count);
        double slotWidth = plotWidth / buckets.Count;
        // The column fills its slot minus the gap, but it stays between 6 and MaxBarThickness. For
        // example, a plotWidth of 300 over 20 buckets gives slots of 15 and columns of 13, while 5
        // buckets give slots of 60 and columns capped at 24.
        double columnWidth = Math.Max(
            MinimumColumnWidth,
            Math.Min(ChartPrimitives.MaxBarThickness, slotWidth - ChartPrimitives.SurfaceGap));
        var container = new StackPanel();

        var strip = new Grid { Height = PlotHeight };
        Border gridLine = ChartPrimitives.HairLine(ChartPrimitives.Token(scope, "GridLine"));
        gridLine.VerticalAlignment = VerticalAlignment.Bottom;
        strip.Children.Add(gridLine);

        var columns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = PlotHeight,
        };
        foreach (CapacityBucket bucket in buckets)
        {
            // Each range is half-open, so a median equal to a bucket's upper bound highlights the
            // next bucket. A median outside every range highlights none.
            bool holdsMedian = medianMilliampHours >= bucket.LowerMilliampHours
                && medianMilliampHours < bucket.UpperMilliampHours;
            Border column = ChartPrimitives.Column(
                ChartPrimitives.Token(scope, holdsMedian ? "Accent" : "Series1"),
                columnWidth,
                (double)bucket.Count / largest * PlotHeight);
            column.ToolTip =
                $"{bucket.LowerMilliampHours:N0}–{bucket.UpperMilliampHours:N0} mAh: {bucket.Count:N0} cells";
            // Each slot wrapper is exactly slotWidth wide, which centres nothing but keeps columns
            // evenly spaced from the left.
            columns.Children.Add(new Border
            {
                Width = slotWidth,
                Child = column,
                VerticalAlignment = VerticalAlignment.Bottom,
            });
        }

        strip.Children.Add(columns);
        container.Children.Add(strip);
        container.Children.Add(ChartPrimitives.HairLine(ChartPrimitives.Token(scope, "Line")));

        // The star columns on either side make the auto-width median label sit centred between the
        // left and right bound labels.
        var axis = new Grid { Margin = new Thickness(0, 7, 0, 0) };
        axis.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        axis.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        axis.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TextBlock lower = ChartPrimitives.Text(scope, $"{buckets[0].LowerMilliampHours:N0} mAh", "AxisLabel");
        Grid.SetColumn(lower, 0);
        axis.Children.Add(lower);
        TextBlock median = ChartPrimitives.Text(scope, $"median {medianMilliampHours:N0}", "AxisLabel");
        // A resource reference keeps the label's colour following the "Accent" resource if it
        // changes later.
        median.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        median.FontWeight = FontWeights.SemiBold;
        median.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(median, 1);
        axis.Children.Add(median);
        TextBlock upper = ChartPrimitives.Text(scope, $"{buckets[^1].UpperMilliampHours:N0} mAh", "AxisLabel");
        upper.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(upper, 2);
        axis.Children.Add(upper);
        container.Children.Add(axis);
        return container;
    }
}
