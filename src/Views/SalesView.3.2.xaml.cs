/*
 * Static choice lists for the sales screen, each built once when the class is first used and
 * shared by every instance. Most are projected from SalesWords tables into code-and-label pairs,
 * so their order follows those tables; the rest are written out here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Helpers;
using Dalvodor.Windows.ClientGate.Printing;
using Dalvodor.Windows.ClientGate.Sales;
using Dalvodor.Windows.ClientGate.Settings;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Accepts full dates, ISO form, slash and dash forms with one- or two-digit day and month, and
    /// day-month forms with no year.
    /// </summary>
    private static readonly string[] DateFormats = [
        "dd MMM yyyy", "d MMM yyyy", "yyyy-MM-dd",
        "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd MMM", "d MMM",
    ];

    /// <summary>
    /// A rate of 0 gets the fixed label "No GST"; every other rate takes its label from
    /// SalesWords.TaxRateLabel.
    /// </summary>
    private static readonly GstChoice[] GstChoices = SalesWords.TaxRatesBp
        .Select(rate => new GstChoice(rate, rate == 0 ? "No GST" : SalesWords.TaxRateLabel(rate)))
        .ToArray();

    /// <summary>
    /// Pairs each zero-rate reason code with its description.
    /// </summary>
    private static readonly WordChoice[] ZeroReasonChoices = SalesWords.ZeroRateReasons
        .Select(reason => new WordChoice(reason.Code, reason.Description)).ToArray();
    private static readonly WordChoice[] ModeChoices = SalesWords.ReceiptModes
        .Select(mode => new WordChoice(mode.Code, mode.English)).ToArray();
    private static readonly WordChoice[] EInvoicingChoices =
    [
        new WordChoice("does_not_apply", "No, e-invoicing does not apply to this entity"),
        new WordChoice("applies", "Yes, it applies"),
    ];

    /// <summary>
    /// Each status code is paired with a label for returned stock.
    /// </summary>
    private static readonly StockStatusChoice[] ReturnStatuses =
    [
        new StockStatusChoice("quarantined", "Quarantine, to be checked"),
        new StockStatusChoice("available", "Stock, fit to sell again"),
        new StockStatusChoice("on_hold", "Hold"),
        new StockStatusChoice("rejected", "Rejected"),
    ];

    private static readonly string[] SortOrders = ["Newest first", "Oldest first", "Largest first", "By customer"];
}
