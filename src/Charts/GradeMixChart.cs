/*
 * Draws how cells split across grades as one horizontal stacked bar, with each segment sized by
 * its fraction of plotWidth. Segments wide enough carry their percentage inside, in dark or white
 * text chosen by the fill's luminance. The legend beneath lists every grade as a button, and a
 * click calls onDrill with a grade drill for that grade. Grade strings map to theme brush keys,
 * and any grade other than A, B or C takes the reject brush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Charts;

internal static class GradeMixChart
{
    private const double BarHeight = 22.0;
    /// <summary>
    /// Segments narrower than this get no inline percentage, only a tooltip.
    /// </summary>
    private const double MinimumWidthForInlineLabel = 46.0;

    public static FrameworkElement Build(
        FrameworkElement scope,
        IReadOnlyList<GradeShare> mix,
        double plotWidth,
        Action<RegisterDrill> onDrill)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(mix);
        ArgumentNullException.ThrowIfNull(onDrill);

        var container = new StackPanel();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Height = BarHeight, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Zero-count grades get no segment but still appear in the legend.
        GradeShare[] rendered = mix.Where(share => share.Count > 0).ToArray();
        for (int index = 0; index < rendered.Length; index++)
        {
            GradeShare share = rendered[index];
            bool last = index == rendered.Length - 1;
            // Widths come from each share's Fraction, so the segments fill plotWidth only when the
            // fractions add up to 1. A fraction of 0.5 on a plotWidth of 400 gives 198, leaving
            // room for the gap after it.
            double width = share.Fraction * plotWidth - (last ? 0 : ChartPrimitives.SurfaceGap);
            Brush fill = ChartPrimitives.Token(scope, BrushKeyFor(share.Grade));
            Border segment = ChartPrimitives.HorizontalSegment(fill, width, BarHeight, rounded: last);
            if (index == 0)
            {
                // Rounds the left end of the first segment; when it is the only segment, all four
                // corners are rounded.
                segment.CornerRadius = new CornerRadius(4, last ? 4 : 0, last ? 4 : 0, 4);
            }

            // Rounds to a whole percent in the current culture's format, so a fraction of 0.375
            // shows as 38 percent.
            string percentage = share.Fraction.ToString("P0", CultureInfo.CurrentCulture);
            if (width >= MinimumWidthForInlineLabel)
            {
                segment.Child = new TextBlock
                {
                    Text = percentage,
                    FontFamily = (FontFamily)scope.FindResource("Sans"),
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = OnFill(fill),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }

            segment.ToolTip = $"Grade {share.Grade}: {share.Count:N0} cells, {percentage}";

            bar.Children.Add(segment);
            if (!last)
            {
                bar.Children.Add(new Border { Width = ChartPrimitives.SurfaceGap });
            }
        }

        container.Children.Add(bar);

        var legend = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Iterates the full mix, so zero-count grades still get a clickable key.
        foreach (GradeShare share in mix)
        {
            Brush swatch = ChartPrimitives.Token(scope, BrushKeyFor(share.Grade));
            StackPanel key = ChartPrimitives.LegendKey(
                scope,
                swatch,
                DisplayName(share.Grade),
                share.Count.ToString("N0", CultureInfo.CurrentCulture));
            string label = $"Show the {share.Count:N0} cells at {DisplayName(share.Grade).ToLowerInvariant()}";
            legend.Children.Add(ChartPrimitives.Action(
                scope,
                key,
                label,
                label,
                () => onDrill(new RegisterDrill(DrillDimension.Grade, share.Grade))));
        }

        container.Children.Add(legend);
        return container;
    }

    /// <summary>
    /// Any grade other than "A", "B" or "C", including unexpected values, falls back to the reject
    /// brush.
    /// </summary>
    private static string BrushKeyFor(string grade) =>
        grade switch
        {
            "A" => "GradeA",
            "B" => "GradeB",
            "C" => "GradeC",
            _ => "GradeReject",
        };

    /// <summary>
    /// Only the exact string "reject" is shown as "Reject"; every other value, including other
    /// casings, is shown as "Grade" followed by the value.
    /// </summary>
    private static string DisplayName(string grade) => grade == "reject" ? "Reject" : $"Grade {grade}";

    /// <summary>
    /// Chooses the label colour from the fill's relative luminance, a weighted sum of linearised
    /// sRGB channels. Fills above 0.42 get near-black text: white scores 1.0 and gets dark text,
    /// while grey 128 scores about 0.22 and gets white. Brushes other than a solid colour get
    /// white.
    /// </summary>
    private static SolidColorBrush OnFill(Brush fill)
    {
        if (fill is not SolidColorBrush solid)
        {
            return Brushes.White;
        }

        Color fillColor = solid.Color;
        double luminance = 0.2126 * Channel(fillColor.R) + 0.7152 * Channel(fillColor.G) + 0.0722 * Channel(fillColor.B);
        return luminance > 0.42 ? new SolidColorBrush(Color.FromRgb(0x14, 0x18, 0x21)) : Brushes.White;
    }

    private static double Channel(byte value)
    {
        double channel = value / 255.0;
        // Converts a gamma-encoded sRGB byte to linear light, using a straight scale for very dark
        // values and a power curve above 0.03928.
        return channel <= 0.03928 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
    }
}
