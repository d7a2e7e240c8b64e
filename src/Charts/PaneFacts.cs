using System.Windows;
using System.Windows.Controls;

namespace Dalvodor.Windows.ClientGate.Charts;

/// <summary>
/// The fact list a right-hand pane carries: heading, then one figure per line.
/// Label and value are in a grid, not a colon-joined string, with the label in a
/// fixed column and the value taking the rest of the width.
/// </summary>
internal static class PaneFacts
{
    /// <summary>The heading above a fact group.</summary>
    public static TextBlock Heading(FrameworkElement scope, Panel host, string text)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(text);

        var heading = ChartPrimitives.Text(scope, text, "PaneHeading");
        host.Children.Add(heading);
        return heading;
    }

    /// <summary>
    /// One fact — <paramref name="label"/> in the quiet bearing, its
    /// <paramref name="value"/> next to it in ink, optionally in the mono face.
    /// </summary>
    public static void Fact(FrameworkElement scope, Panel host, string label, string value, bool mono = false)
    {
        ArgumentNullException.ThrowIfNull(host);

        var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
        // The label column is fixed at FactLabelWidth (96) and the value column takes the
        // remaining star width.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(FactLabelWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var name = ChartPrimitives.Text(scope, label, "CardSecondary");
        // The margin is cleared so the row's bottom margin of 7 is the only spacing, whatever the
        // text style sets.
        name.Margin = new Thickness(0);
        name.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(name, 0);
        row.Children.Add(name);

        var amount = ChartPrimitives.Text(scope, value, mono ? "MonoCell" : "CardNote");
        amount.Margin = new Thickness(0);
        amount.TextWrapping = TextWrapping.Wrap;
        // The value is Ink in both the mono and the note face, whatever foreground those styles
        // carry.
        amount.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        Grid.SetColumn(amount, 1);
        row.Children.Add(amount);

        host.Children.Add(row);
    }

    /// <summary>
    /// A fact whose <paramref name="value"/> is drawn as a status pill in the colour
    /// of <paramref name="tone"/>: the tone's ink for the text, its soft surface for
    /// the background and its line for the border.
    /// </summary>
    public static void PillFact(FrameworkElement scope, Panel host, string label, string value, TileTone tone)
    {
        // Unlike the other helpers here, this one reads scope directly through FindResource, so a
        // null scope is rejected up front.
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(host);

        // Pill rows are spaced by 8 where plain facts use 7.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(FactLabelWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var name = ChartPrimitives.Text(scope, label, "CardSecondary");
        name.Margin = new Thickness(0);
        name.TextWrapping = TextWrapping.Wrap;
        // The label is centred so it sits level with the pill beside it.
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 0);
        row.Children.Add(name);

        // Neutral, and any tone not listed, draws a grey pill from Ink2, Surface2 and Line.
        var (ink, soft, line) = tone switch
        {
            TileTone.Good => ("Ok", "OkSoft", "OkLine"),
            TileTone.Warning => ("Warn", "WarnSoft", "WarnLine"),
            TileTone.Critical => ("Crit", "CritSoft", "CritLine"),
            _ => ("Ink2", "Surface2", "Line")
        };

        // FindResource throws when "StatusPill" is not found in scope's resource lookup.
        var pill = new Border { Style = (Style)scope.FindResource("StatusPill") };
        // Resource references follow a swapped theme dictionary. As local values, they also win
        // over any brushes the StatusPill style sets.
        pill.SetResourceReference(Border.BackgroundProperty, soft);
        pill.SetResourceReference(Border.BorderBrushProperty, line);

        var amount = ChartPrimitives.Text(scope, value, "StatusPillText");
        amount.TextWrapping = TextWrapping.Wrap;
        amount.SetResourceReference(TextBlock.ForegroundProperty, ink);

        pill.Child = amount;
        Grid.SetColumn(pill, 1);
        row.Children.Add(pill);

        host.Children.Add(row);
    }

    /// <summary>A quiet line of running prose under a fact group.</summary>
    public static TextBlock Note(FrameworkElement scope, Panel host, string text)
    {
        ArgumentNullException.ThrowIfNull(host);

        var note = ChartPrimitives.Text(scope, text, "CardSecondary");
        note.TextWrapping = TextWrapping.Wrap;
        host.Children.Add(note);
        return note;
    }

    /// <summary>
    /// The fixed width of the label column; the value column is the star, so
    /// narrowing the window squeezes the value rather than the label.
    /// </summary>
    private const double FactLabelWidth = 96;
}
