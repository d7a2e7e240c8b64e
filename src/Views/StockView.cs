/*
 * Prepares stock data for a WPF stock screen. StockLine wraps one StockLineData record and derives
 * display text, a coverage ratio against the reorder level, and a frozen sparkline from the
 * record's trend series. StockView pairs a name, glyph and brush key with a predicate over the
 * same records, and its brush and count are filled in after construction.
 * ReceiveGoodsRequestedEventArgs carries one item's identity, unit, tracking mode and optional
 * warehouse for a receive-goods request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Dalvodor.Windows.ClientGate.Views;

internal sealed record StatusChoice(string? Key, string Label)
{
    /// <summary>
    /// List and combo controls that show items through ToString display the label, while Key, which
    /// may be null, stays hidden.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One line of stock, as a row in the stock view, plus the sparkline points
/// for a 96x24 trend.
/// </summary>
public sealed class StockLine
{
    private const double TrendWidth = 96, TrendHeight = 24;

    internal StockLine(StockLineData data, string glyph, Brush glyphBrush, Brush tintBrush, Brush coverBrush)
    {
        Data = data;
        Glyph = glyph;
        GlyphBrush = glyphBrush;
        TintBrush = tintBrush;
        CoverBrush = coverBrush;
        // The points are built once here from the trend series and frozen, so later reads return
        // the same collection.
        TrendPoints = Plot(data.Trend);
        // The two-section format puts "+" on positive values and the "−" character on negative
        // ones, so 1234.5 reads "+1,234.5" and -2 reads "−2". Zero is caught first and gets its
        // own text.
        MovedLabel = data.Moved != 0
            ? $"{data.Moved:+#,##0.###;−#,##0.###} in 30 days"
            : "no movement in 30 days";
    }

    internal StockLineData Data { get; }

    public Guid? ItemId => Data.ItemId;
    public string Code => Data.Code;
    public string Name => Data.Name;
    public string Uom => Data.Uom;
    public string CategoryLabel => Data.CategoryLabel;

    /// <summary>
    /// Any other tracking mode, including null, reads as quantity tracked.
    /// </summary>
    public string TrackingLabel => Data.TrackingMode switch
    {
        "serial" => "individual serials",
        "lot" => "lot tracked",
        _ => "quantity tracked",
    };

    public string CodeLine => $"{Data.Code}  ·  {Data.CategoryLabel}";
    public decimal OnHand => Data.OnHand;

    public string OnHandLabel => Quantity(Data.OnHand, Data.Uom);

    public string OnHandNote => Data.Quarantined > 0
        ? $"{Data.Quarantined:#,##0.###} in quarantine"
        : "on hand";

    /// <summary>
    /// On hand 150 against a reorder level of 100 gives 1.5, shown as "1.5×". A zero reorder level
    /// yields 0, collapses the coverage element and shows a dash.
    /// </summary>
    public double Coverage => Data.ReorderLevel != 0 ? (double)(Data.OnHand / Data.ReorderLevel) : 0;

    public Visibility CoverageVisibility =>
        Data.ReorderLevel != 0 ? Visibility.Visible : Visibility.Collapsed;

    public string CoverageLabel =>
        Data.ReorderLevel != 0 ? $"{Coverage:0.0}×" : "—";

    public bool IsBelowReorder => Data.IsBelowReorder;
    public decimal Value => Data.Value;
    public string ValueLabel => $"₹{Data.Value:N0}";
    public decimal Moved => Data.Moved;
    public string MovedLabel { get; }
    public string Glyph { get; }
    public Brush GlyphBrush { get; }
    public Brush TintBrush { get; }
    public Brush CoverBrush { get; }
    public PointCollection TrendPoints { get; }

    /// <summary>
    /// Shows up to three decimals with group separators. A null unit leaves a trailing space.
    /// </summary>
    internal static string Quantity(decimal quantity, string? uom) =>
        $"{quantity:#,##0.###} {uom}";

    /// <summary>
    /// X runs evenly from 0 to 96. Y is inverted, so the minimum sits at 22 and the maximum at 2.
    /// For [10, 20, 15] the step is 48, giving (0,22), (48,2) and (96,12).
    /// </summary>
    private static PointCollection Plot(IReadOnlyList<double> series)
    {
        var points = new PointCollection();
        // One value would make the step divide by zero, so short series return an empty, frozen
        // collection.
        if (series.Count < 2)
        {
            points.Freeze();
            return points;
        }
        var minimum = series.Min();
        var range = series.Max() - minimum;
        var step = TrendWidth / (series.Count - 1);
        for (var index = 0; index < series.Count; index++)
        {
            // Flat series sit mid-height rather than collapsing onto the baseline.
            var y = range < 1e-9 ? TrendHeight / 2 : 22 - ((series[index] - minimum) / range * 20);
            points.Add(new Point(index * step, y));
        }
        points.Freeze();
        return points;
    }
}

/// <summary>
/// A stock view: a named filter over stock lines.
/// </summary>
public sealed class StockView
{
    internal StockView(string name, string glyph, string brushKey, Func<StockLineData, bool> match, bool grouped)
    {
        Name = name;
        Glyph = glyph;
        BrushKey = brushKey;
        Match = match;
        Grouped = grouped;
    }

    public string Name { get; }
    public string Glyph { get; }
    public string BrushKey { get; }

    /// <summary>
    /// Decides which stock lines belong to this view.
    /// </summary>
    internal Func<StockLineData, bool> Match { get; }
    public bool Grouped { get; }
    /// <summary>
    /// GlyphBrush and Count are set by callers after construction. CountLabel formats Count with
    /// the current culture.
    /// </summary>
    public System.Windows.Media.Brush GlyphBrush { get; set; }
    public int Count { get; set; }
    public string CountLabel => Count.ToString("N0", CultureInfo.CurrentCulture);
}

public sealed class ReceiveGoodsRequestedEventArgs : EventArgs
{
    public ReceiveGoodsRequestedEventArgs(Guid itemId, string itemCode, string itemName, string unit, string trackingMode, Guid? warehouseId)
    {
        ItemId = itemId;
        ItemCode = itemCode;
        ItemName = itemName;
        Unit = unit;
        TrackingMode = trackingMode;
        WarehouseId = warehouseId;
    }

    public Guid ItemId { get; }
    public string ItemCode { get; }
    public string ItemName { get; }
    public string Unit { get; }
    public string TrackingMode { get; }
    public Guid? WarehouseId { get; }
}
