/*
 * Holds the purchases screen's fixed lookup tables (date formats, tax options, return statuses,
 * sort orders) and two records pairing a read generation with its readers.
 */
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class PurchasesView : UserControl
{
    // One canonical display-date format ("dd MMM yyyy") plus a small number of
    // natural aliases.
    private static readonly string[] DateFormats =
    {
        "dd MMM yyyy", "d MMM yyyy", "yyyy-MM-dd",
        "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy",
        "dd MMM", "d MMM",
    };

    /// <summary>
    /// Each rate is the percentage times 100, so 1800 matches the 18% label; an "intra" and "inter"
    /// pair share a rate and differ only in the split named in the label, while "none" carries 0.
    /// </summary>
    private static readonly TaxChoice[] TaxChoices =
    {
        new TaxChoice("inter", 1800, "18% GST  ·  supplier in another state (IGST 18%)"),
        new TaxChoice("intra", 1800, "18% GST  ·  supplier in this state (CGST 9% + SGST 9%)"),
        new TaxChoice("inter", 1200, "12% GST  ·  another state (IGST 12%)"),
        new TaxChoice("intra", 1200, "12% GST  ·  this state (CGST 6% + SGST 6%)"),
        new TaxChoice("inter", 500, "5% GST  ·  another state (IGST 5%)"),
        new TaxChoice("intra", 500, "5% GST  ·  this state (CGST 2.5% + SGST 2.5%)"),
        new TaxChoice("inter", 2800, "28% GST  ·  another state (IGST 28%)"),
        new TaxChoice("intra", 2800, "28% GST  ·  this state (CGST 14% + SGST 14%)"),
        new TaxChoice("none", 0, "No GST on this invoice"),
    };

    /// <summary>
    /// The first value is the stored status code, the second the text shown to the user.
    /// </summary>
    private static readonly StockStatusChoice[] ReturnStatuses =
    {
        new StockStatusChoice("quarantined", "In quarantine"),
        new StockStatusChoice("available", "Available"),
        new StockStatusChoice("on_hold", "On hold"),
        new StockStatusChoice("rejected", "Rejected"),
    };

    private static readonly string[] SortOrders =
    {
        "Newest first", "Oldest first", "Largest first", "By supplier",
    };

    /// <summary>
    /// Bundles a generation number with the three readers and the entity id they read for.
    /// </summary>
    private sealed record ReferenceRead(
        int Generation,
        IPurchaseReader Reader,
        IMastersReader Masters,
        ILedgerReader Ledger,
        Guid EntityId);

    /// <summary>
    /// Wraps a ReferenceRead with a separate generation of its own.
    /// </summary>
    private sealed record FormRead(int Generation, ReferenceRead Access);
}
