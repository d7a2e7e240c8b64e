using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Charts;

/// <summary>
/// The loop's own shape: where register rows stand in their life. Bars scale to the
/// largest state because only the relative amounts are being read, and the count and
/// share are printed beside each bar. Exceptional states are set apart below a line.
/// </summary>
internal static class StateFlowChart
{
    /// <summary>One bar's row height.</summary>
    private const double RowHeight = 26;

    /// <summary>A bar's thickness — short of the row, so the state label keeps the eye on the left.</summary>
    private const double BarThickness = 10;

    /// <summary>The state label's column — the longest state word, with the bar's own gap.</summary>
    private const double LabelColumnWidth = 104;

    /// <summary>Room for the count and the share printed beside the bar.</summary>
    private const double ValueColumnWidth = 92;

    /// <summary>
    /// The flow in its own order: the life of a register row, then the states it
    /// exits to. Bars scale to the largest state, because only the relative amounts
    /// are being read — and that is printed beside the bar, which stops carrying
    /// meaning for the text-only reader.
    /// </summary>
    public static FrameworkElement Build(
        FrameworkElement scope, IReadOnlyList<StateShare> flow, double plotWidth, Action<RegisterDrill> onDrill)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(onDrill);

        // The label and value columns are fixed; the bar gets what is left, with a
        // floor so the bar always has some room to draw in.
        var barWidth = Math.Max(60, plotWidth - LabelColumnWidth - ValueColumnWidth);
        // Max over an empty flow throws InvalidOperationException. The 0.01 floor keeps the
        // division below finite when every fraction is zero.
        var largest = Math.Max(0.01, flow.Max(static state => state.Fraction));

        var host = new StackPanel();
        // The line is drawn once, before the first exceptional state. Every later row sits below
        // it whatever its kind, so exceptions have to come last in flow.
        var exitsDrawn = false;
        foreach (var state in flow)
        {
            // The boundary is stated once, where regular flow stops and exits begin,
            // instead of relying on each state to announce what kind it is.
            if (state.IsException && !exitsDrawn)
            {
                // A boundary between two kinds of row, not separation between
                // repeated rows — Line, never DividerStrong.
                var boundary = ChartPrimitives.HairLine(ChartPrimitives.Token(scope, "Line"), vertical: false);
                boundary.Margin = new Thickness(0, 7, 0, 7);
                host.Children.Add(boundary);
                exitsDrawn = true;
            }

            var row = new Grid { Height = RowHeight };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelColumnWidth) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(barWidth) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ValueColumnWidth) });

            var label = ChartPrimitives.Text(scope, state.State, "AxisLabel");
            label.VerticalAlignment = VerticalAlignment.Center;
            label.SetResourceReference(TextBlock.ForegroundProperty, state.IsException ? "Crit" : "Ink2");
            Grid.SetColumn(label, 0);
            row.Children.Add(label);

            // An exceptional state's bar is Crit, distinct from active rows — it is a
            // change from "what the loop running is" to "what is stuck", and colour is
            // the right place to make that change legible.
            var bar = ChartPrimitives.HorizontalSegment(
                ChartPrimitives.Token(scope, state.IsException ? "Crit" : "Series1"),
                state.Fraction / largest * barWidth,
                BarThickness,
                rounded: true);
            bar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(bar, 1);
            row.Children.Add(bar);

            // N0 adds group separators with no decimals. P0 multiplies by 100 and rounds, so 0.237
            // shows as 24 percent, in the current culture's format.
            var counts = ChartPrimitives.Text(scope, $"{state.Count:N0}   {state.Fraction:P0}", "Figure");
            counts.FontSize = 11.5;
            counts.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(counts, 2);
            row.Children.Add(counts);

            // The whole row is the drill target, and it opens the register filtered to this
            // state's name.
            host.Children.Add(ChartPrimitives.Action(
                scope,
                row,
                $"Show the {state.Count:N0} cells in the {state.State} state",
                $"Show the {state.Count:N0} cells in the {state.State} state",
                () => onDrill(new RegisterDrill(DrillDimension.State, state.State))));
        }

        return host;
    }
}
