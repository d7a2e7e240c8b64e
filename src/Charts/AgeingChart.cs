/*
 * Draws an outstanding amount split across ageing buckets as one horizontal stacked bar with a
 * wrapping legend beneath. Build sizes each positive bucket's segment by its share of the total
 * and puts fixed-width gap borders between segments, so the bar spans plotWidth. The final bucket
 * of the input list uses the "Crit" brush, and the others take ramp colours by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Domain;

namespace Dalvodor.Windows.ClientGate.Charts;

internal static class AgeingChart
{
    private const double BarHeight = 18.0;
    /// <summary>
    /// Colours for the buckets before the final one on light themes; positions past the fourth
    /// reuse the last colour through Math.Min.
    /// </summary>
    private static readonly Color[] LightRamp =
    {
        Color.FromRgb(0x86, 0xB6, 0xEF),
        Color.FromRgb(0x55, 0x98, 0xE7),
        Color.FromRgb(0x2A, 0x78, 0xD6),
        Color.FromRgb(0x1C, 0x5C, 0xAB),
    };
    /// <summary>
    /// The same ramp for dark themes, chosen when dark is true.
    /// </summary>
    private static readonly Color[] DarkRamp =
    {
        Color.FromRgb(0x9E, 0xC5, 0xF4),
        Color.FromRgb(0x6D, 0xA7, 0xEC),
        Color.FromRgb(0x39, 0x87, 0xE5),
        Color.FromRgb(0x25, 0x6A, 0xBF),
    };

    public static FrameworkElement Build(FrameworkElement scope, IReadOnlyList<AgeingBucket> buckets, bool dark, double plotWidth)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(buckets);

        decimal total = buckets.Sum(bucket => bucket.Amount);
        var container = new StackPanel();

        // A total of zero or less, which includes an empty list, yields only a note; this also
        // keeps the share division below from dividing by zero.
        if (total <= 0m)
        {
            container.Children.Add(ChartPrimitives.Text(scope, "Nothing outstanding.", "CardNote"));
            return container;
        }

        Color[] ramp = dark ? DarkRamp : LightRamp;
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Height = BarHeight, HorizontalAlignment = HorizontalAlignment.Left };

        // Zero-amount buckets get no segment, but the legend still lists every input bucket with
        // its amount.
        AgeingBucket[] rendered = buckets.Where(bucket => bucket.Amount > 0m).ToArray();
        for (int index = 0; index < rendered.Length; index++)
        {
            AgeingBucket bucket = rendered[index];
            bool last = index == rendered.Length - 1;
            bool oldest = bucket == buckets[^1];
            // With a total of 1000, an amount of 250 and a plotWidth of 400, the width is 0.25 ×
            // 400 − 2 = 98; the last segment keeps its full share, so segments plus gaps add up to
            // plotWidth.
            double width = (double)(bucket.Amount / total) * plotWidth - (last ? 0 : ChartPrimitives.SurfaceGap);
            Border segment = ChartPrimitives.HorizontalSegment(
                oldest ? ChartPrimitives.Token(scope, "Crit") : new SolidColorBrush(ramp[Math.Min(index, ramp.Length - 1)]),
                width,
                BarHeight,
                rounded: last);
            if (index == 0)
            {
                // Rounds the left end of the first segment; when it is also the only segment, all
                // four corners are rounded.
                segment.CornerRadius = new CornerRadius(4, last ? 4 : 0, last ? 4 : 0, 4);
            }

            segment.ToolTip = $"{bucket.Label}: ₹{bucket.Amount:N0} across {bucket.Count} invoice(s)";
            bar.Children.Add(segment);
            if (!last)
            {
                bar.Children.Add(new Border { Width = ChartPrimitives.SurfaceGap });
            }
        }

        container.Children.Add(bar);

        var legend = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        for (int index = 0; index < buckets.Count; index++)
        {
            AgeingBucket bucket = buckets[index];
            Brush swatch = index == buckets.Count - 1
                ? ChartPrimitives.Token(scope, "Crit")
                : new SolidColorBrush(ramp[Math.Min(index, ramp.Length - 1)]);
            legend.Children.Add(ChartPrimitives.LegendKey(
                scope,
                swatch,
                bucket.Label,
                $"₹{bucket.Amount:N0}"));
        }

        container.Children.Add(legend);
        return container;
    }
}
