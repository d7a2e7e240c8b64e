using System.Windows;
using System.Windows.Controls;

namespace Dalvodor.Windows.ClientGate.Charts;

/// <summary>
/// A KPI: one figure under its label, and an optional line recording where it
/// stands. When the tile says something about the figure, the figure takes the
/// tone's ink and the note gets a small mark of the same colour beside it.
/// </summary>
internal static class StatTile
{
    /// <summary>
    /// Builds the tile. An optional <paramref name="trend"/> is drawn as a sparkline
    /// under the figure, and when <paramref name="drill"/> is non-null the tile gains
    /// a footer link, reached through <see cref="ChartPrimitives.Action"/> like every
    /// other evidence link and named by its description.
    /// </summary>
    public static Border Build(
        FrameworkElement scope, string label, string value, string? note = null,
        TileTone tone = TileTone.Neutral, IReadOnlyList<double>? trend = null,
        (string Description, Action Activate)? drill = null)
    {
        ArgumentNullException.ThrowIfNull(scope);

        // No header: the label above the figure already names the tile.
        var tile = new Border { Style = (Style)scope.FindResource("Card"), Padding = new Thickness(16, 14, 16, 14) };

        var stack = new StackPanel();
        stack.Children.Add(ChartPrimitives.Text(scope, label, "TileLabel"));

        var figure = ChartPrimitives.Text(scope, value, "TileValue");
        // A Neutral tile keeps TileValue's own colour.
        if (tone != TileTone.Neutral)
        {
            figure.SetResourceReference(TextBlock.ForegroundProperty, InkFor(tone));
        }

        stack.Children.Add(figure);

        // The annotation's own line, and its own mark when the tile has a tone.
        if (note is not null)
        {
            var annotation = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            annotation.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            annotation.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // With no mark, the Auto column collapses to zero width and the note starts flush with
            // the figure.
            if (tone != TileTone.Neutral)
            {
                var mark = new Border
                {
                    Width = 7,
                    Height = 7,
                    CornerRadius = new CornerRadius(3.5),
                    Background = ChartPrimitives.Token(scope, InkFor(tone)),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 5, 6, 0)
                };
                Grid.SetColumn(mark, 0);
                annotation.Children.Add(mark);
            }

            var text = ChartPrimitives.Text(scope, note, "CardNote");
            text.Margin = new Thickness(0);
            Grid.SetColumn(text, 1);
            annotation.Children.Add(text);

            stack.Children.Add(annotation);
        }

        // The trend sits below the figure and its note, left-aligned with them.
        if (trend is not null && trend.Count > 1)
        {
            var sparkline = Sparkline.Build(scope, trend, 118, 30);
            sparkline.Margin = new Thickness(0, 10, 0, 0);
            sparkline.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(sparkline);
        }

        if (drill is { } link)
        {
            var action = ChartPrimitives.Text(scope, "See the cells  ›", "TileLabel");
            action.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            action.FontWeight = FontWeights.SemiBold;
            var target = ChartPrimitives.Action(scope, action, link.Description, link.Description, link.Activate);
            target.HorizontalAlignment = HorizontalAlignment.Left;
            // The −4 gives back the button's padding so the link lines up with the label and
            // figure, as in InsightStrip.
            target.Margin = new Thickness(-4, 10, 0, 0);
            stack.Children.Add(target);
        }

        tile.Child = stack;
        return tile;
    }

    /// <summary>
    /// Neutral and unlisted tones map to "Ink", though Build only calls this for non-Neutral tones.
    /// </summary>
    private static string InkFor(TileTone tone) => tone switch
    {
        TileTone.Good => "Ok",
        TileTone.Warning => "Warn",
        TileTone.Critical => "Crit",
        _ => "Ink"
    };
}
