/*
 * Provides the shared sizes and element builders that the chart classes compose into bars,
 * columns, legends and clickable keys. Each builder returns a fresh element with device-pixel
 * snapping set where the element is a filled shape. Brushes and styles are resolved through
 * scope.FindResource at build time, so later theme swaps do not reach them. The exception is the
 * legend value text, which uses a resource reference and so keeps following its resource.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dalvodor.Windows.ClientGate.Charts;

internal static class ChartPrimitives
{
    /// <summary>
    /// Upper limit for a column's width in the capacity histogram.
    /// </summary>
    public const double MaxBarThickness = 24.0;
    public const double DataEndRadius = 4.0;
    /// <summary>
    /// Width of the empty border placed between stacked segments, which is also subtracted from
    /// each segment but the last.
    /// </summary>
    public const double SurfaceGap = 2.0;

    public static Brush Token(FrameworkElement scope, string key)
    {
        ArgumentNullException.ThrowIfNull(scope);

        // Resolves the key once; the returned brush does not update if the resource is later
        // replaced, and the cast throws if the resource is not a Brush.
        return (Brush)scope.FindResource(key);
    }

    /// <summary>
    /// Builds one piece of a stacked horizontal bar; when rounded is set, only its right end is
    /// rounded, and callers round the left end of the first piece themselves.
    /// </summary>
    public static Border HorizontalSegment(Brush fill, double width, double height, bool rounded)
    {
        ArgumentNullException.ThrowIfNull(fill);

        var segment = new Border
        {
            Background = fill,
            Width = Math.Max(0, width),
            Height = height,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        segment.CornerRadius = rounded
            ? new CornerRadius(0, DataEndRadius, DataEndRadius, 0)
            : new CornerRadius(0);
        segment.SnapsToDevicePixels = true;
        return segment;
    }

    /// <summary>
    /// Builds a bottom-anchored histogram column with rounded top corners.
    /// </summary>
    public static Border Column(Brush fill, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(fill);

        return new Border
        {
            Background = fill,
            Width = width,
            Height = Math.Max(1, height),
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(DataEndRadius, DataEndRadius, 0, 0),
            SnapsToDevicePixels = true,
        };
    }

    /// <summary>
    /// Builds a fully rounded bar that stretches across its container, for use as a background
    /// behind a filled bar.
    /// </summary>
    public static Border Track(Brush fill, double height)
    {
        var track = new Border { Background = fill, Height = height, CornerRadius = new CornerRadius(DataEndRadius) };
        track.HorizontalAlignment = HorizontalAlignment.Stretch;
        track.SnapsToDevicePixels = true;
        return track;
    }

    public static Border HairLine(Brush fill, bool vertical = false)
    {
        var line = new Border { Background = fill };
        // NaN leaves the size unset, so together with Stretch the line fills the other dimension
        // while staying 1 thick.
        line.Width = vertical ? 1 : double.NaN;
        line.Height = vertical ? double.NaN : 1;
        line.HorizontalAlignment = vertical ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        line.VerticalAlignment = vertical ? VerticalAlignment.Stretch : VerticalAlignment.Top;
        line.SnapsToDevicePixels = true;
        return line;
    }

    /// <summary>
    /// Builds a legend entry from a 9×9 swatch, a label and an optional semibold value. The 16
    /// right margin spaces the entries when they wrap in a WrapPanel.
    /// </summary>
    public static StackPanel LegendKey(FrameworkElement scope, Brush swatch, string label, string? value)
    {
        ArgumentNullException.ThrowIfNull(scope);

        var key = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        key.Children.Add(new Border
        {
            Background = swatch,
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(2.5),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        key.Children.Add(Text(scope, label, "AxisLabel"));
        if (value is not null)
        {
            TextBlock count = Text(scope, value, "AxisLabel");
            count.FontWeight = FontWeights.SemiBold;
            // A resource reference here, unlike Token, keeps the value text following the "Ink2"
            // resource.
            count.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
            count.Margin = new Thickness(5, 0, 0, 0);
            key.Children.Add(count);
        }

        return key;
    }

    /// <summary>
    /// Wraps any content in a button styled "ChartAction" that runs onActivate on each click. The
    /// automation name gives screen readers a label, since the content may be a visual key rather
    /// than text.
    /// </summary>
    public static Button Action(
        FrameworkElement scope,
        UIElement content,
        string automationName,
        string tooltip,
        Action onActivate)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(onActivate);

        var action = new Button
        {
            Style = (Style)scope.FindResource("ChartAction"),
            Content = content,
            ToolTip = tooltip,
        };
        AutomationProperties.SetName(action, automationName);
        action.Click += (_, _) => onActivate();
        return action;
    }

    public static TextBlock Text(FrameworkElement scope, string content, string styleKey)
    {
        ArgumentNullException.ThrowIfNull(scope);

        // The cast throws if styleKey names a resource that is not a Style.
        return new TextBlock { Text = content, Style = (Style)scope.FindResource(styleKey) };
    }
}
