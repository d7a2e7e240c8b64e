/*
 * Builds the supplier reject-rate chart as WPF elements. An outer three-column grid gets one
 * fixed-height row per supplier, and each row holds a label, a bar and a percentage inside a
 * clickable overlay that passes a supplier drill to onDrill. The bars and the fleet-average
 * hairline share one scale taken from the highest reject rate. The grid and a one-line key below
 * it are returned stacked in a single panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Charts;

/// <summary>
/// Supplier reject rates as horizontal bars against one shared scale, with
/// the fleet average drawn as a hairline across them. Each row drills into
/// the supplier's records.
/// </summary>
internal static class SupplierQualityChart
{
    private const double RowHeight = 30;
    private const double BarThickness = 14;
    private const double LabelColumnWidth = 68;
    private const double ValueColumnWidth = 52;

    public static FrameworkElement Build(
        FrameworkElement scope, IReadOnlyList<SupplierQuality> suppliers,
        double fleetRejectRate, double plotWidth, Action<RegisterDrill> onDrill)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(onDrill);

        // The bar column is what is left after the label and value columns, with a floor of 80. A
        // plotWidth of 400 gives 400 - 68 - 52 = 280, while a plotWidth of 150 would give 30 and
        // is raised to 80.
        var barArea = Math.Max(80, plotWidth - LabelColumnWidth - ValueColumnWidth);
        // The scale is the top reject rate plus 12 percent, so the longest bar fills about 89
        // percent of the column. An empty list or all-zero rates give 0, which is raised to 0.01
        // so the divisions below never divide by zero.
        var scale = Math.Max(0.01, suppliers.Select(supplier => supplier.RejectRate).DefaultIfEmpty(0).Max() * 1.12);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelColumnWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(barArea) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ValueColumnWidth) });

        for (var row = 0; row < suppliers.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(RowHeight) });
        }

        for (var row = 0; row < suppliers.Count; row++)
        {
            // Because it is declared inside the loop, each drill callback captures its own
            // supplier.
            var supplier = suppliers[row];
            // The inner grid repeats the outer column widths, so its label, bar and value line up
            // with the outer columns, where the hairline sits in column 1.
            var line = new Grid();
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelColumnWidth) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(barArea) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ValueColumnWidth) });

            var label = ChartPrimitives.Text(scope, supplier.Supplier, "AxisLabel");
            label.VerticalAlignment = VerticalAlignment.Center;
            label.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
            Grid.SetColumn(label, 0);
            line.Children.Add(label);

            // Bar length is rate divided by scale times the bar column. With barArea 280 and scale
            // 0.056, a 0.05 rate draws 0.05 / 0.056 * 280 = 250.
            var bar = ChartPrimitives.HorizontalSegment(
                ChartPrimitives.Token(scope, "Series1"),
                supplier.RejectRate / scale * barArea, BarThickness, rounded: true);
            bar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(bar, 1);
            line.Children.Add(bar);

            var value = ChartPrimitives.Text(
                scope, supplier.RejectRate.ToString("P1", System.Globalization.CultureInfo.CurrentCulture),
                "Figure");
            value.VerticalAlignment = VerticalAlignment.Center;
            value.FontSize = 11.5;
            Grid.SetColumn(value, 2);
            line.Children.Add(value);

            var drill = string.Create(
                System.Globalization.CultureInfo.CurrentCulture,
                $"Show the {supplier.Received:N0} cells from {supplier.Supplier}, of which {supplier.Rejected:N0} were rejected");

            // The overlay wraps the row's content, with the drill text given twice, and its
            // callback sends a Supplier-dimension drill keyed by the supplier name. The overlay is
            // the element placed in the outer grid, spanning all three columns.
            var overlay = ChartPrimitives.Action(scope, line, drill, drill,
                () => onDrill(new RegisterDrill(DrillDimension.Supplier, supplier.Supplier, null)));
            overlay.Height = RowHeight;
            Grid.SetRow(overlay, row);
            Grid.SetColumnSpan(overlay, 3);
            grid.Children.Add(overlay);
        }

        // The fleet average is drawn over the bars and lets clicks through.
        var average = ChartPrimitives.HairLine(ChartPrimitives.Token(scope, "LineStrong"), vertical: true);
        average.HorizontalAlignment = HorizontalAlignment.Left;
        // The hairline is offset from the bar column's left edge by the same formula as the bars.
        // A 0.03 fleet rate with scale 0.056 and barArea 280 sits at 150.
        average.Margin = new Thickness(fleetRejectRate / scale * barArea, 0, 0, 0);
        average.IsHitTestVisible = false;
        Grid.SetColumn(average, 1);
        // RowSpan must be at least 1, so with no suppliers the line still spans one row.
        Grid.SetRowSpan(average, Math.Max(1, suppliers.Count));
        grid.Children.Add(average);

        var key = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(LabelColumnWidth, 10, 0, 0) };

        key.Children.Add(new Border
        {
            Background = ChartPrimitives.Token(scope, "LineStrong"),
            Width = 10, Height = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });

        key.Children.Add(ChartPrimitives.Text(scope,
            string.Create(System.Globalization.CultureInfo.CurrentCulture,
                $"Fleet average {fleetRejectRate:P1}"),
            "AxisLabel"));

        return new StackPanel { Children = { grid, key } };
    }
}
