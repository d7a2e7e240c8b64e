/*
 * Records a customer receipt or a goods return from the sales form. Each handler captures a form
 * read and validates input, stopping at the first problem with a message from ShowWriteResult. It
 * then awaits the sales reader and drops the result if IsCurrent says the read is stale. A refusal
 * goes to Refused, and success goes to Recorded as a one-line summary with the new id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView : UserControl
{
    private async Task RecordReceiptAsync(ISalesReader sales, LegalEntity scope)
    {
        var read = CaptureFormRead();
        if (read is null) return;
        if (CustomerInput.SelectedItem is not CustomerChoice payer) { ShowWriteResult("Choose the customer who paid.", true); return; }
        if (!TryRupees(AmountInput.Text, out var amount) || amount <= 0) { ShowWriteResult("Enter the amount received, in rupees.", true); return; }
        if (!TryDate(Date1Input.Text, out var receivedOn)) { ShowWriteResult("Enter the day it was received as day, month and year.", true); return; }
        var mode = ModeInput.SelectedItem as WordChoice;
        if (mode is null) { ShowWriteResult("Say how it was paid.", true); return; }
        var receivedInto = AccountInput.SelectedItem as AccountChoice;
        // The account may be left unchosen only when settings supplies a ReceiptAccountId; the
        // receipt then carries a null account id.
        if (receivedInto is null && settings?.ReceiptAccountId is null)
            { ShowWriteResult("Choose the account it was received into.", true); return; }

        // The same allocation list goes into the receipt and into the summary below, so the
        // message describes exactly the split that was sent.
        var applied = Allocate(amount);
        var receipt = new NewCustomerReceipt(
            Guid.CreateVersion7(),
            scope.LegalEntityId,
            payer.Id,
            receivedOn,
            receivedInto?.Id,
            amount,
            mode.Key,
            Text1Input.Text,
            NotesInput.Text,
            applied);

        var result = await WithNumberingAsync(() => sales.RecordReceiptAsync(receipt), receipt.ReceivedOn);
        // If the form was reloaded while awaiting, the result is neither shown nor reported as
        // refused.
        if (!IsCurrent(read)) return;
        if (!result.Ok) { Refused(result.Failure); return; }

        var settled = applied.Sum(allocation => allocation.AmountMinor);
        var against =
            applied.Count == 0 ? "on account"
            : applied.Count == 1 ? $"against {InvoiceNumber(applied[0].InvoiceId)}"
            : $"against {applied.Count} invoices";
        // For example, an amount of 500 with allocations summing to 300 adds the remaining 200 as
        // on account. With no allocations, "on account" already covers the whole sum, so no
        // remainder clause is added.
        var remainder = amount > settled && applied.Count > 0 ? $", {SalesWords.Rupees(amount - settled)} of it on account" : "";
        // The serial clause appears only when the result carries a FiscalNumber; the prefix falls
        // back to "RCT" when settings or its prefix is null.
        var serial = result.Value.FiscalNumber is { } received
            ? $" as {NumberSeries.Numbered(settings?.ReceiptSeriesPrefix ?? "RCT", receivedOn, received)}" : "";
        var account = receivedInto is null ? "" : $" into {receivedInto.Code}";
        Recorded($"Received {SalesWords.Rupees(amount)} from {payer.Name} {HowPaid(mode.Key)}{account}{serial}, {against}{remainder}.", "receipt", result.Value.ReceiptId);
    }

    private async Task ReturnGoodsAsync(ISalesReader sales)
    {
        var read = CaptureFormRead(); if (read is null) return;
        // A return needs the invoice held in formTarget; without one the handler stops silently.
        var invoiceId = formTarget; if (invoiceId is null) return;
        var reason = ReasonInput.Text.Trim();
        if (reason.Length == 0) { ShowWriteResult("Say why the goods came back, in a few words.", true); return; }
        if (!TryDate(Date1Input.Text, out var returnedOn)) { ShowWriteResult("Enter the day they came back as day, month and year.", true); return; }

        var lines = new List<SalesReturnLineInput>();
        var keep = new List<(SalesReturnLineDraft Draft, decimal Quantity)>();
        foreach (var draft in returnLines)
        {
            // A blank quantity skips the line. Any other text must parse in the current culture as
            // a positive number no greater than draft.Remaining, or the whole return stops with a
            // message.
            if (draft.Quantity.Trim().Length == 0) continue;
            if (!decimal.TryParse(draft.Quantity, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var quantity) || quantity <= 0)
                { ShowWriteResult($"Enter how much of {draft.Line.ItemName ?? draft.Line.ItemCode} came back, or leave it blank.", true); return; }
            if (quantity > draft.Remaining)
                { ShowWriteResult($"Only {SalesWords.Quantity(draft.Remaining, draft.Line.UqcCode)} of {draft.Line.ItemName ?? draft.Line.ItemCode} was invoiced and has not come back.", true); return; }
            // Serials are read only while the serials box is visible, and an empty list is sent as
            // null.
            var serials = draft.SerialsVisibility == Visibility.Visible ? SplitLines(draft.Serials) : null;
            lines.Add(new SalesReturnLineInput(draft.Line.LineNo, quantity, draft.Status?.Key,
                serials is { Count: > 0 } ? serials : null));
            keep.Add((draft, quantity));
        }
        if (lines.Count == 0) { ShowWriteResult("Enter a quantity against at least one line.", true); return; }

        var request = new NewSalesReturn(Guid.CreateVersion7(), invoiceId.Value, returnedOn, reason, lines);
        var result = await sales.ReturnGoodsAsync(request);
        if (!IsCurrent(read)) return;
        if (!result.Ok) { Refused(result.Failure); return; }

        // The invoice is removed from invoiceCache after a successful return, so the copy cached
        // before it is not reused.
        invoiceCache.Remove(invoiceId.Value);
        var invoice = book?.Invoices.FirstOrDefault(row => row.InvoiceId == invoiceId);
        var what = keep.Count == 1 ? $"{SalesWords.Quantity(keep[0].Quantity, keep[0].Draft.Line.UqcCode)} of {keep[0].Draft.Line.ItemName ?? keep[0].Draft.Line.ItemCode}" : $"{keep.Count} lines";
        var credit = result.Value.NoteDraftId is null
            ? "No credit note was raised."
            : "A credit note awaits approval in the Ledger; once posted it takes the amount off what the customer owes.";
        // The destination wording follows the first kept line's status: "available" reads as
        // stock, and any other status or none reads as quarantine. keep[0] exists because keep
        // grows with lines, and an empty lines list returned earlier.
        Recorded($"Took back {what} from {invoice?.CustomerName ?? "the customer"} as {result.Value.Number}, into {(keep[0].Draft.Status?.Key == "available" ? "stock" : "quarantine")}. {credit}", "return", result.Value.ReturnId);
    }
}
