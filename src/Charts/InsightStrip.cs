using System.Windows;
using System.Windows.Controls;

namespace Dalvodor.Windows.ClientGate.Charts;

/// <summary>
/// One interpretive strip — the few conclusions a panel's figures lead to —
/// built where the evidence literally sits, so "so what?" is chrome, not a summary
/// table to hunt for.
///
/// A section with no findings gets an empty strip rather than a decorated band
/// with nothing to say.
/// </summary>
internal static class InsightStrip
{
    /// <summary>
    /// Lays <paramref name="items"/> out left to right. An item whose
    /// <see cref="InsightItem.Activate"/> is set opens the evidence behind it; one
    /// without is a statement and is shown as one. A strip with no items is returned
    /// empty — hiding a band with nothing to say is quieter than decorating it.
    /// </summary>
    public static WrapPanel Build(FrameworkElement scope, IEnumerable<InsightItem> items)
    {
        // scope is passed straight to the text and action helpers, so both arguments are checked
        // before any element is built.
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(items);

        var strip = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        // The flag puts a divider before every item but the first, so three findings get two dots.
        // An empty sequence leaves the strip with no children.
        var first = true;
        foreach (var item in items)
        {
            // An interpunct between the findings, not before any one of them.
            if (!first)
            {
                var divider = ChartPrimitives.Text(scope, "·", "StatLabel");
                divider.Margin = new Thickness(12, 0, 12, 0);
                divider.VerticalAlignment = VerticalAlignment.Center;
                strip.Children.Add(divider);
            }

            first = false;

            var unit = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // A Neutral finding gets no dot and keeps the StatValue style's own foreground.
            if (item.Tone != TileTone.Neutral)
            {
                // Ink, never the pill's own soft surface — soft is for the pill.
                var dot = new Border
                {
                    Width = 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(4),
                    Background = ChartPrimitives.Token(scope, InkFor(item.Tone)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 1, 7, 0)
                };
                unit.Children.Add(dot);
            }

            var value = ChartPrimitives.Text(scope, item.Value, "StatValue");
            if (item.Tone != TileTone.Neutral)
            {
                value.SetResourceReference(TextBlock.ForegroundProperty, InkFor(item.Tone));
            }

            value.VerticalAlignment = VerticalAlignment.Center;
            unit.Children.Add(value);

            var label = ChartPrimitives.Text(scope, item.Label, "StatLabel");
            label.Margin = new Thickness(5, 0, 0, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            unit.Children.Add(label);

            if (item.Activate is { } activate)
            {
                // The fallback joins value and label with one space, so "12" and "overdue" give
                // "12 overdue".
                var description = item.Description ?? item.Value + " " + item.Label;
                var button = ChartPrimitives.Action(scope, unit, description, description, activate);
                // The button's padding is given back so a linked finding lines up
                // with the unlinked ones beside it.
                button.Margin = new Thickness(-4, 0, 0, 0);
                strip.Children.Add(button);
            }
            else
            {
                strip.Children.Add(unit);
            }
        }

        return strip;
    }

    /// <summary>
    /// Maps a tone to its ink resource key. Neutral and any unlisted value fall to "Ink", though
    /// the callers above only ask for non-Neutral tones.
    /// </summary>
    private static string InkFor(TileTone tone) => tone switch
    {
        TileTone.Good => "Ok",
        TileTone.Warning => "Warn",
        TileTone.Critical => "Crit",
        _ => "Ink"
    };
}
