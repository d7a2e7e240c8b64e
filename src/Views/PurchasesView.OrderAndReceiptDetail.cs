/*
 * Fills the purchases detail pane with either an order or a receipt. Each method awaits a read,
 * drops the result if the selection has moved on, keeps the record in detail, and then adds
 * headings, facts, line rows and links to DetailHost in display order. Cross-links to receipts,
 * bills and returns are found in the loaded book, so they show only what the book already holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Orders placed with suppliers and the deliveries that answer them. The chain
/// a receipt keeps reads both ways - back to the order it met, forward to the
/// bills it is on and the returns that put it back.
/// </summary>
public partial class PurchasesView : UserControl
{
    /// <summary>
    /// An order in the detail pane: its facts, its lines and the receipts that
    /// arrived against it.
    /// </summary>
    private async void ShowOrder(PurchaseRow row, int generation)
    {
        var order = await ReadOrderAsync(row.Id);
        // The await lets another selection start meanwhile; if detailGeneration has moved on, this
        // result is stale and must not write into the pane the newer selection owns.
        if (generation != detailGeneration) return;
        // A failed read leaves detail as it was and shows only the note.
        if (order is null)
        {
            PaneFacts.Note(this, DetailHost, "The order could not be read from the cell.");
            return;
        }
        // Set only once the read is current and present, so detail always matches what the pane
        // shows.
        detail = order;

        PaneFacts.Heading(this, DetailHost, "Order");
        PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
        PaneFacts.Fact(this, DetailHost, "Ordered on", order.OrderedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
        PaneFacts.Fact(this, DetailHost, "Expected", order.ExpectedOn?.ToString("dd MMM yyyy", CultureInfo.CurrentCulture) ?? "no date given", false);
        // The property pattern skips both null and empty strings, so blank fields add no row.
        if (order.DeliverToWarehouseCode is { Length: > 0 } deliverTo) PaneFacts.Fact(this, DetailHost, "Deliver to", deliverTo, false);
        if (order.SupplierReference is { Length: > 0 } quotation) PaneFacts.Fact(this, DetailHost, "Quotation", quotation, false);
        PaneFacts.Fact(this, DetailHost, "Total", PurchaseWords.Rupees(order.TotalMinor), false);
        // Zero reads as "nothing yet" rather than a zero amount.
        PaneFacts.Fact(this, DetailHost, "Received", order.ReceivedMinor == 0 ? "nothing yet" : PurchaseWords.Rupees(order.ReceivedMinor), false);
        if (order.Notes is { Length: > 0 } notes) PaneFacts.Fact(this, DetailHost, "Notes", notes, false);
        if (order.CloseReason is { Length: > 0 } closeReason) PaneFacts.Fact(this, DetailHost, "Closed because", closeReason, false);

        PaneFacts.Heading(this, DetailHost, "Lines");
        // Line value is Quantity × RateMinor, rounded by decimal.Round (to even at a midpoint) and
        // then cast to long: 2.5 × 101 = 252.5 gives 252. For status, receiving more than ordered
        // still counts as "all received"; ordered 10 and received 4 gives "6 to come".
        Lines(order.Lines.Select(l => new PaneLine(
            l.ItemName ?? l.ItemCode,
            OrderLineTerms(l),
            PurchaseWords.Rupees((long)decimal.Round(l.Quantity * l.RateMinor)),
            l.ReceivedQuantity >= l.Quantity ? "all received"
                : l.ReceivedQuantity <= 0 ? "none received"
                : $"{PurchaseWords.Quantity(l.Quantity - l.ReceivedQuantity, l.UqcCode)} to come")));

        PaneFacts.Heading(this, DetailHost, "What followed");
        // With no book loaded this falls back to an empty list, so only the "nothing arrived" note
        // shows.
        var followed = new List<GoodsReceiptSummary>(
            (book?.Receipts ?? []).Where(r => r.OrderId == order.OrderId));
        if (followed.Count == 0)
            PaneFacts.Note(this, DetailHost, "Nothing has arrived against this order yet.");
        foreach (var r in followed)
            Link("receipt", r.ReceiptId, $"{r.Number}  ·  {r.ReceivedOn:dd MMM}  ·  {PurchaseWords.Rupees(r.ValueMinor)}");
    }

    /// <summary>
    /// A delivery in the detail pane: its challan, what came by it, its lines
    /// and serials, and the order, bills and returns it is joined to.
    /// </summary>
    private async void ShowReceipt(PurchaseRow row, int generation)
    {
        var receipt = await ReadReceiptAsync(row.Id);
        // Same staleness guard as for orders; a newer selection wins.
        if (generation != detailGeneration) return;
        if (receipt is null)
        {
            PaneFacts.Note(this, DetailHost, "The receipt could not be read from the cell.");
            return;
        }
        detail = receipt;

        PaneFacts.Heading(this, DetailHost, "Delivery");
        PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
        PaneFacts.Fact(this, DetailHost, "Challan",
            $"{receipt.ChallanNumber} of {receipt.ChallanDate:dd MMM yyyy}", false);
        PaneFacts.Fact(this, DetailHost, "Received on", receipt.ReceivedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
        PaneFacts.Fact(this, DetailHost, "Into store", receipt.WarehouseCode, false);
        // Missing or whitespace-only parts are dropped before joining, and the e-way number gets
        // its prefix only when present; a receipt with just a vehicle and an e-way number shows
        // those two, separated by a dot.
        var came = string.Join("  ·  ", new[] { receipt.Transporter, receipt.VehicleNumber, receipt.EwayBillNumber is null ? null : "e-way " + receipt.EwayBillNumber }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (came.Length > 0) PaneFacts.Fact(this, DetailHost, "Came by", came, false);
        PaneFacts.Fact(this, DetailHost, "Goods value", PurchaseWords.Rupees(receipt.ValueMinor), false);
        // Charges add a row only when positive.
        if (receipt.ChargesMinor > 0)
            PaneFacts.Fact(this, DetailHost, "Freight etc.",
                $"{PurchaseWords.Rupees(receipt.ChargesMinor)}, spread into the stock's cost", false);
        if (receipt.Notes is { Length: > 0 } notes) PaneFacts.Fact(this, DetailHost, "Notes", notes, false);
        if (receipt.ReversalReason is { Length: > 0 } reversalReason) PaneFacts.Fact(this, DetailHost, "Undone because", reversalReason, false);

        PaneFacts.Heading(this, DetailHost, "Lines");
        // Unlike order lines, the second column is the item code, and a missing UQC code is passed
        // as empty.
        Lines(receipt.Lines.Select(l => new PaneLine(
            l.ItemName ?? l.ItemCode, l.ItemCode,
            $"{receipt.WarehouseCode}{(l.LotCode is null ? "" : " · lot " + l.LotCode)}",
            $"{PurchaseWords.Quantity(l.Quantity, l.UqcCode ?? string.Empty)}  ·  {PurchaseWords.Rupees((long)decimal.Round(l.Quantity * l.RateMinor))}")));
        // Only lines with at least one serial get a block: a heading plus a read-only box, one
        // serial per row, capped at 180 high and scrolling beyond that.
        foreach (var r in receipt.Lines.Where(l => l.Serials is { Count: > 0 }))
        {
            PaneFacts.Heading(this, DetailHost, $"Serials · {r.ItemName ?? r.ItemCode}");
            DetailHost.Children.Add(new TextBox
            {
                Text = string.Join(Environment.NewLine, r.Serials),
                IsReadOnly = true,
                MaxHeight = 180,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 8),
            });
        }

        // What joins it to the rest: the order it met, the bills that pay for
        // it, the returns that put it back.
        PaneFacts.Heading(this, DetailHost, "Chain");
        // A receipt with no OrderId was taken in without an order, so it gets a note instead of a
        // link.
        if (receipt.OrderId is { } oid)
            Link("order", oid, $"Against order {receipt.OrderNumber}");
        else
            PaneFacts.Note(this, DetailHost, "Received without an order.");
        // Several lines can sit on one bill; Distinct gives one link per bill. A bill missing from
        // the book still links, with a plain label.
        foreach (var billId in receipt.Lines.Where(l => l.BilledByBillId is not null)
                     .Select(l => l.BilledByBillId!.Value).Distinct())
        {
            var bill = book?.Bills.FirstOrDefault(b => b.BillId == billId);
            Link("bill", billId, bill is null ? "On a bill" : $"On bill {bill.Number}  ·  {PurchaseWords.Rupees(bill.TotalMinor)}");
        }
        // The "not billed" note appears only for posted receipts; in other states an unbilled
        // receipt shows nothing here.
        if (!receipt.Lines.Any(l => l.BilledByBillId is not null) && receipt.State == "posted")
            PaneFacts.Note(this, DetailHost, "Not on a supplier bill yet.");
        // Returns come from the loaded book, matched on this receipt's id.
        foreach (var ret in (book?.Returns ?? []).Where(r => r.ReceiptId == receipt.ReceiptId))
            Link("return", ret.ReturnId, $"Return {ret.Number}  ·  {PurchaseWords.Rupees(ret.ValueMinor)}");
    }
}
