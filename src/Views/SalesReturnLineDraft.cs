using System.Globalization;
using System.Windows;


using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// One invoice's line being taken back: how much, and onto which stock status. The serial or
/// serials are typed — several pieces can come back in one return line.
/// </summary>
public sealed class SalesReturnLineDraft
{
    /// <summary>
    /// Every label and count here is worked out once. None of them follows later changes to the
    /// line.
    /// </summary>
    internal SalesReturnLineDraft(SalesInvoiceLine line, IReadOnlyList<StockStatusChoice> statuses, StockStatusChoice status)
    {
        Line = line;
        Statuses = statuses;
        Status = status;
        // Invoiced 10 with 3 already back leaves 7.
        Remaining = line.Quantity - line.ReturnedQuantity;
        // The code stands in for the item name when the name is null.
        Label = string.Create(CultureInfo.CurrentCulture, $"{line.ItemName ?? line.ItemCode}  ·  invoiced {SalesWords.Quantity(line.Quantity, line.UqcCode)}");
        // Any quantity already returned takes the place of the lot. The lot is named only while
        // nothing has come back.
        Note = line.ReturnedQuantity > 0
            ? string.Create(CultureInfo.CurrentCulture, $"{SalesWords.Quantity(line.ReturnedQuantity, line.UqcCode)} already back")
            : line.LotCode is { Length: > 0 } lot ? "lot " + lot : string.Empty;
        // The serials box shows only when the invoice line carried serials.
        SerialsVisibility = line.Serials.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        QuantityLabel = string.Create(CultureInfo.CurrentCulture, $"Quantity back ({line.UqcCode})");
    }

    internal SalesInvoiceLine Line { get; }

    public string Quantity { get; set; } = string.Empty;

    public string Serials { get; set; } = string.Empty;

    // === WHAT WAS SOLD, BY ITS OWN NAME === So the operator is not matching an inner code to what
    // he reads out.
    public string Label { get; }

    // What is still left to take back: invoiced less already returned.
    public decimal Remaining { get; }

    public IReadOnlyList<StockStatusChoice> Statuses { get; }
    public StockStatusChoice Status { get; set; }
    public Visibility SerialsVisibility { get; }
    public string Note { get; }
    public string QuantityLabel { get; }
}
