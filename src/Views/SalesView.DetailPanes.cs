/*
 * Fills the Sales screen's detail pane for the selected row: an order or quotation, an invoice, a
 * payment received, or a return. Orders and invoices are fetched asynchronously, and each load is
 * given a generation number. After the read finishes, the result is dropped if detailGeneration
 * has changed. Receipts and returns are taken from the book already in memory, and so are the
 * cross-links between them: an order's invoices, and an invoice's receipts and returns. Every
 * heading, fact, line list, note and link is appended to DetailHost as it is called, so the order
 * of calls is the order shown on screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The Sales screen: what was quoted and ordered, what was invoiced against it, what was sent
/// back, and how each invoice has been settled.
/// </summary>
public partial class SalesView
{
    /// <summary>
    /// Reads one order by the row's id, then writes its facts, its lines, and the invoices in the
    /// book that carry its OrderId. The caller passes the generation it captured when it asked for
    /// this detail.
    /// </summary>
    private async void LoadOrderAsync(SalesRow row, int generation)
    {
        var order = await ShowOrderAsync(row.Id);
        // This check must come after the await. If detailGeneration no longer equals the value
        // passed in, the result is thrown away without touching the pane, including a null result.
        if (generation != detailGeneration)
        {
            return;
        }

        if (order is null)
        {
            PaneFacts.Note(this, DetailHost, "The order could not be read from the cell.");
            return;
        }

        // The state "quoted" switches the wording. "Ordered on" becomes "Quoted on", "Wanted by"
        // becomes "Valid to", and the Invoiced fact is left out, since a quotation has nothing
        // invoiced yet.
        var quoted = order.State == "quoted";
        PaneFacts.Heading(this, DetailHost, quoted ? "Quotation" : "Order");
        PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
        PaneFacts.Fact(this, DetailHost, quoted ? "Quoted on" : "Ordered on", order.OrderedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
        if (order.ExpectedOn is { } expectedOn)
        {
            PaneFacts.Fact(this, DetailHost, quoted ? "Valid to" : "Wanted by", expectedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
        }

        PaneFacts.Fact(this, DetailHost, "Value, before GST", SalesWords.Rupees(order.TotalMinor), false);
        if (!quoted)
        {
            // An InvoicedMinor of exactly 0 reads "nothing yet" rather than a zero rupee amount.
            PaneFacts.Fact(this, DetailHost, "Invoiced", order.InvoicedMinor == 0 ? "nothing yet" : SalesWords.Rupees(order.InvoicedMinor), false);
        }

        if (order.Notes is { Length: > 0 } notes)
        {
            PaneFacts.Fact(this, DetailHost, "Notes", notes, false);
        }

        if (order.CloseReason is { Length: > 0 } reason)
        {
            // Only the state "cancelled" gets "Cancelled because"; any other state that carries a
            // close reason reads "Closed because".
            PaneFacts.Fact(this, DetailHost, order.State == "cancelled" ? "Cancelled because" : "Closed because", reason, false);
        }

        PaneFacts.Heading(this, DetailHost, "Lines");
        // Each order line shows the item name, or the item code when the name is null, and the
        // rate in paise divided by 100. For example, a RateMinor of 12550 shows as ₹125.50. A tax
        // rate of 0 basis points shows the zero-rate reason instead of a rate. The last column
        // shows the cycled quantity when there is any, otherwise the invoiced quantity.
        Lines(order.Lines.Select(line => new PaneLine(
            line.ItemName ?? line.ItemCode,
            $"{SalesWords.Quantity(line.Quantity, line.UqcCode)} × ₹{line.RateMinor / 100m:N2}  ·  " + (line.TaxRateBp == 0 ? SalesWords.ZeroRateLabel(line.ZeroRateReason) : SalesWords.TaxRateLabel(line.TaxRateBp)),
            SalesWords.Rupees(line.TaxableMinor),
            line.CycledQuantity > 0 ? $"{SalesWords.Quantity(line.CycledQuantity, line.UqcCode)} cycled" : $"{SalesWords.Quantity(line.InvoicedQuantity, line.UqcCode)} invoiced"
        )));

        var invoices = new List<SalesInvoiceSummary>();
        // If the book is not loaded, the list stays empty and the pane reads as "nothing
        // invoiced".
        invoices.AddRange((book?.Invoices ?? []).Where(invoice => invoice.OrderId == order.OrderId));
        var followed = new Domain.Boundaries.BoundaryList<SalesInvoiceSummary>(invoices);
        PaneFacts.Heading(this, DetailHost, "What followed");
        if (followed.Count == 0)
        {
            // The empty note differs by state: a quotation is prompted to be confirmed, and an
            // order just says nothing has been invoiced.
            PaneFacts.Note(this, DetailHost, quoted
                ? "Not confirmed yet. Confirm it when the customer agrees, then invoice it."
                : "Nothing has been invoiced against this order yet.");
        }

        foreach (var invoice in followed)
        {
            Link("invoice", invoice.InvoiceId, $"Invoice {invoice.Number}  ·  {invoice.InvoiceDate:dd MMM}  ·  {SalesWords.Rupees(invoice.TotalMinor)}");
        }
    }

    /// <summary>
    /// Reads one invoice by the row's id and writes its tax breakdown, settlement position, lines,
    /// and the chain of order, settlements and returns. The generation check works the same way as
    /// for orders.
    /// </summary>
    private async void LoadInvoiceAsync(SalesRow row, int generation)
    {
        var invoice = await ShowInvoiceAsync(row.Id);
        if (generation != detailGeneration)
        {
            return;
        }

        if (invoice is null)
        {
            PaneFacts.Note(this, DetailHost, "The invoice could not be read from the cell.");
            return;
        }

        PaneFacts.Heading(this, DetailHost, "Invoice");
        PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
        PaneFacts.Fact(this, DetailHost, "Invoice date", invoice.InvoiceDate.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
        PaneFacts.Fact(this, DetailHost, "Due on", invoice.DueOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
        PaneFacts.Fact(this, DetailHost, "Goods to", $"{SalesWords.StateName(invoice.PlaceOfSupply)}, from {invoice.WarehouseCode}", false);
        if (invoice.CustomerGstin is { Length: > 0 } customerGstin)
        {
            PaneFacts.Fact(this, DetailHost, "Customer's GSTIN", customerGstin, true);
        }

        PaneFacts.Fact(this, DetailHost, "Our GSTIN", invoice.SellerGstin, true);
        PaneFacts.Fact(this, DetailHost, "Goods", SalesWords.Rupees(invoice.TaxableMinor), false);
        // Only a TaxSplit of "intra" shows CGST and SGST side by side; any other value shows IGST
        // alone.
        if (invoice.TaxSplit == "intra")
        {
            PaneFacts.Fact(this, DetailHost, "CGST + SGST", $"{SalesWords.Rupees(invoice.CgstMinor)} + {SalesWords.Rupees(invoice.SgstMinor)}", false);
        }
        else
        {
            PaneFacts.Fact(this, DetailHost, "IGST", SalesWords.Rupees(invoice.IgstMinor), false);
        }

        if (invoice.RoundOffMinor != 0)
        {
            // The two-section format writes positives with "+" and negatives with the literal "−"
            // from the second section. A RoundOffMinor of 45 shows "+0.45", and -37 shows "−0.37";
            // zero is skipped by the check above.
            PaneFacts.Fact(this, DetailHost, "Round-off", $"{invoice.RoundOffMinor / 100m:+0.00;−0.00}", false);
        }

        PaneFacts.Fact(this, DetailHost, "Total", SalesWords.Rupees(invoice.TotalMinor), false);
        PaneFacts.Fact(this, DetailHost, "Received", invoice.SettledMinor == 0 ? "nothing yet" : SalesWords.Rupees(invoice.SettledMinor), false);
        // Tone is Good when nothing is owed. It is Critical when money is owed and DueOn is
        // strictly before asAt, so an invoice due on asAt itself stays Neutral.
        PaneFacts.PillFact(this, DetailHost, "Still owed", SalesWords.Rupees(invoice.OutstandingMinor), invoice.OutstandingMinor == 0
            ? TileTone.Good
            : invoice.DueOn < asAt
                ? TileTone.Critical
                : TileTone.Neutral);
        // This covers a part-paid invoice left with 1 to 99 paise. For example, 10000 settled
        // against a total of 10050 leaves 50 outstanding and shows this note.
        if (invoice.OutstandingMinor is > 0 and < 100 && invoice.SettledMinor > 0)
        {
            PaneFacts.Note(this, DetailHost, "Paise are left over after the payment. They stay owed until the accountant writes them off in the Ledger.");
        }

        if (invoice.Notes is { Length: > 0 } notes)
        {
            PaneFacts.Fact(this, DetailHost, "Notes", notes, false);
        }

        PaneFacts.Heading(this, DetailHost, "Lines");
        // Stock lines and typed lines are tagged with their LineNo, merged, and sorted, so the
        // pane follows the invoice's own line order. Typed lines may carry a negative rate or tax,
        // which is shown as "−" plus the absolute value: a RateMinor of -5000 reads "−₹50.00".
        // Typed lines are also marked "no stock".
        Lines(invoice.Lines
            .Select(line => (line.LineNo, Line: new PaneLine(
                line.ItemName ?? line.ItemCode,
                $"{SalesWords.Quantity(line.Quantity, line.UqcCode)} × ₹{line.RateMinor / 100m:N2}  ·  " + (line.TaxRateBp == 0 ? SalesWords.ZeroRateLabel(line.ZeroRateReason) : SalesWords.TaxRateLabel(line.TaxRateBp))
                  + (line.LotCode is { Length: > 0 } lot ? $"  ·  lot {lot}" : string.Empty),
                SalesWords.Rupees(line.TaxableMinor),
                line.ReturnedQuantity > 0 ? $"{SalesWords.Quantity(line.ReturnedQuantity, line.UqcCode)} back" : $"+ {SalesWords.Rupees(line.TaxMinor)} GST")))
            .Concat(invoice.TypedLines.Select(line => (line.LineNo, Line: new PaneLine(
                line.Description,
                $"{SalesWords.Quantity(line.Quantity, line.UqcCode)} × {(line.RateMinor < 0 ? "−" : string.Empty)}₹{Math.Abs(line.RateMinor) / 100m:N2}  ·  " + (line.TaxRateBp == 0 ? SalesWords.ZeroRateLabel(line.ZeroRateReason) : SalesWords.TaxRateLabel(line.TaxRateBp))
                  + (line.HsnSacCode is { Length: > 0 } hsn ? $"  ·  HSN {hsn}" : string.Empty) + "  ·  no stock",
                SalesWords.Rupees(line.TaxableMinor),
                $"{(line.TaxMinor < 0 ? "−" : "+")} {SalesWords.Rupees(Math.Abs(line.TaxMinor))} GST"))))
            .OrderBy(entry => entry.LineNo)
            .Select(entry => entry.Line));

        PaneFacts.Heading(this, DetailHost, "Chain");
        // The link to the order appears only when the invoice carries an OrderId.
        if (invoice.OrderId is { } orderId)
        {
            Link("order", orderId, $"Against order {invoice.OrderNumber}");
        }

        if (invoice.Settlements.Count == 0)
        {
            PaneFacts.Note(this, DetailHost, "Nothing received against it yet.");
        }

        foreach (var settlement in invoice.Settlements)
        {
            // The receipt is matched on VoucherId in the loaded book. With no book loaded, or no
            // match, receipt is null.
            var receipt = book?.Receipts.FirstOrDefault(receipt => receipt.VoucherId == settlement.VoucherId);
            // A credit note is labelled as such. Any other settlement uses the matched receipt's
            // number, or "Payment" when there is no match.
            var label = (settlement.VoucherType == "credit_note"
                    ? "Credit note"
                    : receipt?.Number ?? "Payment")
                + $"  ·  {settlement.On:dd MMM}  ·  {SalesWords.Rupees(settlement.AmountMinor)}" + (settlement.Reference is { Length: > 0 } reference ? $"  ·  {reference}" : string.Empty);
            // Only settlements whose receipt is found in the book become clickable links; the rest
            // are shown as plain notes.
            if (receipt is not null)
            {
                Link("receipt", receipt.ReceiptId, label);
            }
            else
            {
                PaneFacts.Note(this, DetailHost, label);
            }
        }

        // Returns are found by InvoiceId in the loaded book; with no book loaded, none are listed.
        foreach (var @return in (book?.Returns ?? []).Where(@return => @return.InvoiceId == invoice.InvoiceId))
        {
            Link("return", @return.ReturnId, $"Return {@return.Number}  ·  {SalesWords.Rupees(@return.ValueMinor)}");
        }
    }
    /// <summary>
    /// Fills the detail pane for one payment received, from the book as it was read; a receipt
    /// the book no longer holds leaves only the summary card.
    /// </summary>
    private void RenderReceipt(SalesRow row)
    {
        // When there is no book or no matching receipt, nothing is written to the pane.
        if (book?.Receipts.FirstOrDefault(candidate => candidate.ReceiptId == row.Id) is not { } receipt)
        {
            return;
        }

        PaneFacts.Heading(this, DetailHost, "Payment received");
        PaneFacts.Fact(this, DetailHost, "Received on", receipt.ReceivedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
        PaneFacts.Fact(this, DetailHost, "How", SalesWords.ModeLabel(receipt.Mode), false);
        PaneFacts.Fact(this, DetailHost, "Into", receipt.IntoAccountCode, true);
        if (receipt.Reference is { Length: > 0 } reference)
        {
            PaneFacts.Fact(this, DetailHost, "Reference", reference, true);
        }

        PaneFacts.Fact(this, DetailHost, "Set against invoices", SalesWords.Rupees(receipt.AllocatedMinor), false);
        // Whatever was not set against an invoice stays with the customer as money on account.
        if (receipt.AmountMinor > receipt.AllocatedMinor)
        {
            // For example, an AmountMinor of 50000 with 42000 allocated shows Rupees(8000) on
            // account. An equal or smaller amount shows no pill.
            PaneFacts.PillFact(this, DetailHost, "On account", SalesWords.Rupees(receipt.AmountMinor - receipt.AllocatedMinor), TileTone.Warning);
        }

        if (receipt.Notes is { Length: > 0 } notes)
        {
            PaneFacts.Fact(this, DetailHost, "Notes", notes, false);
        }
    }

    /// <summary>
    /// Fills the detail pane for one return, from the book as it was read: what came back, where
    /// it went, and the invoice it came back against.
    /// </summary>
    private void RenderReturn(SalesRow row)
    {
        // When there is no book or no matching return, nothing is written to the pane.
        if (book?.Returns.FirstOrDefault(candidate => candidate.ReturnId == row.Id) is not { } back)
        {
            return;
        }

        PaneFacts.Heading(this, DetailHost, "Return");
        // The row's state is shown under the label "Credit note" for a return.
        PaneFacts.PillFact(this, DetailHost, "Credit note", row.StateLabel, Tone(row.StateTone));
        PaneFacts.Fact(this, DetailHost, "Came back on", back.ReturnedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
        PaneFacts.Fact(this, DetailHost, "Why", back.Reason, false);
        PaneFacts.Fact(this, DetailHost, "Value", SalesWords.Rupees(back.ValueMinor), false);

        PaneFacts.Heading(this, DetailHost, "Lines");
        // Each returned line shows its quantity, the status label it went into, its taxable value,
        // and its GST.
        Lines(back.Lines.Select(line => new PaneLine(
            line.ItemName ?? line.ItemCode,
            $"{SalesWords.Quantity(line.Quantity, line.UqcCode)}  ·  into {StatusLabel(line.Status)}",
            SalesWords.Rupees(line.TaxableMinor),
            $"+ {SalesWords.Rupees(line.TaxMinor)} GST")));

        PaneFacts.Heading(this, DetailHost, "Chain");
        // The chain always links back to the invoice the return was made against.
        Link("invoice", back.InvoiceId, $"Against invoice {back.InvoiceNumber}");
    }
}
