/*
 * Builds the fixed option lists that the sales view offers, and the records that carry state for
 * its reads. Some lists are derived once, at type initialisation, from the SalesWords tables; the
 * others are written inline. FormRead nests a ReferenceRead, so a form read keeps its own
 * generation alongside the readers and entity of the reference read it depends on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Two patterns have no year part, so "3 Mar" matches alongside full dates.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "dd MMM yyyy", "d MMM yyyy", "yyyy-MM-dd",
        "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy",
        "dd MMM", "d MMM",
    ];

    /// <summary>
    /// A rate of 0 is labelled "No GST"; every other rate takes its label from
    /// SalesWords.TaxRateLabel.
    /// </summary>
    private static readonly GstChoice[] GstChoices = SalesWords.TaxRatesBp
        .Select(rate => new GstChoice(rate, rate == 0 ? "No GST" : SalesWords.TaxRateLabel(rate)))
        .ToArray();

    private static readonly WordChoice[] ZeroReasonChoices = SalesWords.ZeroRateReasons
        .Select(reason => new WordChoice(reason.Code, reason.Label))
        .ToArray();

    private static readonly WordChoice[] ModeChoices = SalesWords.ReceiptModes
        .Select(mode => new WordChoice(mode.Code, mode.Label))
        .ToArray();

    private static readonly WordChoice[] EInvoicingChoices =
    [
        new("does_not_apply", "No, e-invoicing does not apply to this entity"),
        new("applies", "Yes, it applies"),
    ];

    /// <summary>
    /// The first value is the stored status code for a returned item, and the second is its label.
    /// </summary>
    private static readonly StockStatusChoice[] ReturnStatuses =
    [
        new("quarantined", "Quarantine, to be checked"),
        new("available", "Stock, fit to sell again"),
        new("on_hold", "Hold"),
        new("rejected", "Rejected"),
    ];

    private static readonly string[] SortOrders = ["Newest first", "Oldest first", "Largest first", "By customer"];

    /// <summary>
    /// Holds a generation number together with the readers and the entity that one read uses.
    /// </summary>
    private sealed record ReferenceRead(
        int Generation,
        ISalesReader Reader,
        Domain.Masters.IMastersReader Masters,
        Domain.Ledger.ILedgerReader Ledger,
        Guid EntityId);

    private sealed record FormRead(int Generation, ReferenceRead Access);
}
