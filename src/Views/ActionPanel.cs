/*
 * Holds the read-only rows behind one item's stock view. A sheet record carries per-warehouse
 * location rows and movement rows. Location rows build a label from the warehouse code, status and
 * lot. Movement rows compute their display text, tone bucket, signed quantity label and
 * challan-link visibility from the raw kind and quantity. Words come from InventoryWords.
 */
using System.Windows;
using System.Windows.Media.Animation;
using Dalvodor.Windows.ClientGate.Domain.Inventory;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// One item's stock sheet: what it is, how much is on hand by status, its value and reorder
/// state, where it sits, its recent movements and trend.
/// </summary>
internal sealed record StockLineData(
    Guid? ItemId, string Code, string Name, string CategoryKey, string CategoryLabel,
    string Uom, string Hsn, string TrackingMode,
    decimal OnHand, decimal Available, decimal Quarantined, decimal OnHold, decimal Rejected,
    decimal Value, decimal? AverageCost, decimal ReorderLevel, bool IsBelowReorder,
    IReadOnlyList<StockLocationLine> Locations,
    IReadOnlyList<MovementLine> Movements, IReadOnlyList<double> Trend, decimal Moved);

/// <summary>One warehouse row in a <see cref="StockLineData"/> sheet.</summary>
public sealed record StockLocationLine(
    Guid? WarehouseId, string WarehouseCode, string WarehouseName,
    string Status, string LotCode, decimal Quantity)
{
    public string Label
    {
        get
        {
            // Available stock shows only the warehouse code. Any other status appends its label
            // after a separator.
            var label = Status == "available" ? WarehouseCode
                : $"{WarehouseCode}  ·  {InventoryWords.StatusLabel(Status)}";
            // A null or empty lot code leaves the label unchanged. Otherwise the lot is appended
            // after another separator.
            return string.IsNullOrEmpty(LotCode) ? label : $"{label}  ·  {LotCode}";
        }
    }
}

/// <summary>One row of recent movement history.</summary>
public sealed class MovementLine
{
    internal MovementLine(Guid? movementId, DateOnly date, string kind,
        string reference, decimal quantity, bool reversed)
    {
        MovementId = movementId;
        Date = date;
        KindKey = kind;
        Kind = InventoryWords.KindLabel(kind);
        // Undone movements keep their reference with a suffix so the row still explains itself.
        Reference = reversed ? reference + "  (undone)" : reference;
        Quantity = quantity;
        Reversed = reversed;
        // Kinds not listed, transfer among them, fall to the neutral "move" tone.
        Tone = kind switch
        {
            "opening" or "receipt" or "completion" or "sales_return" => "in",
            "issue" or "dispatch" or "return" => "out",
            "adjustment" or "reversal" => "adjust",
            "wastage" or "scrap" or "damage" or "loss" or "free_sample" => "loss",
            _ => "move",
        };
        // Positive values get a plus sign, negative values a minus glyph, and zero prints as 0.
        // For example, 1234.5 gives +1,234.5 and -2 gives −2, with separators from the current
        // culture.
        QuantityLabel = quantity.ToString(
            "+#,##0.###;−#,##0.###;0", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>The movement's id — how a transfer's challan is fetched.</summary>
    public Guid? MovementId { get; }

    /// <summary>
    /// Only an unreversed transfer with an id offers a challan.
    /// </summary>
    public Visibility ChallanVisibility =>
        KindKey == "transfer" && MovementId is not null && !Reversed
            ? Visibility.Visible : Visibility.Collapsed;

    public DateOnly Date { get; }
    public string KindKey { get; }
    public string Kind { get; }

    public string Tone { get; }

    public string Reference { get; }
    public decimal Quantity { get; }

    public string QuantityLabel { get; }

    public bool Reversed { get; }
}
