/*
 * Three sales form actions are handled here: recording an invoice with what is paid now and what
 * comes back, recording an order or quotation, and confirming, cancelling or closing an order.
 * Each one first snapshots the form with CaptureFormRead and checks IsCurrent after every await,
 * so nothing more is shown if the form has moved on. Refusals go to Refused or ShowWriteResult. On
 * success a one-sentence summary is built and passed to Recorded with the document kind and id.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Records the invoice as the form has it, then what was paid now and what
    /// comes back against it.
    /// </summary>
    private async Task RecordTypedInvoiceAsync(ISalesReader sales)
    {
        // A null snapshot means there is no form to act on, so the method does nothing.
        var formAtAsk = CaptureFormRead();
        if (formAtAsk is null) return;

        if (InvoiceAsTyped(false, out var problem) is not { } invoice)
        {
            ShowWriteResult(problem!, true);
            return;
        }

        var customerName = (CustomerInput.SelectedItem as CustomerChoice)?.Name ?? "the customer";
        var storeCode = (StoreInput.SelectedItem as StoreChoice)?.Code ?? "the store";

        // Payments received now are checked before anything is recorded.
        var received = new List<(WordChoice Mode, AccountChoice? Account, long AmountMinor)>();
        // Payment drafts are read only while the payments row is visible; otherwise an empty
        // collection is used and no payment is recorded.
        foreach (var draft in PaymentsRow.Visibility == Visibility.Visible
            ? payments : new ObservableCollection<PaymentDraft>())
        {
            if (draft.Amount.Trim().Length == 0) continue; // unpaid, outstanding
            // A payment that is not blank must parse as a positive rupee amount and have a mode.
            // One bad entry stops the whole invoice before anything is written.
            if (!TryRupees(draft.Amount, out var amount) || amount <= 0
                || draft.Mode is not { } mode)
            {
                ShowWriteResult("Enter each payment received now in rupees with how it was paid, " +
                    "or leave it blank if the customer pays later.", true);
                return;
            }
            received.Add((mode, draft.Account, amount));
        }

        var preview = this.preview; // captured before any await changes it
        // Only lines marked as coming back that have an item are kept, each paired with where it
        // comes back from.
        var backFrom = lineDrafts
            .Where(draft => draft.IsComingBack && draft.Item is not null)
            .Select(draft => (draft.Item!, draft.BackFrom))
            .ToList();

        var invoiced = await WithNumberingAsync(() => sales.RecordInvoiceAsync(invoice),
            invoice.InvoiceDate);
        // The same staleness check follows every await below.
        if (!IsCurrent(formAtAsk)) return;
        if (!invoiced.Ok)
        {
            Refused(invoiced.Failure, preview);
            // For an insufficient-stock refusal, a stock warning is appended to the refusal text.
            // That warning needs another await, so the form is checked again before it is shown.
            if (invoiced.Failure.Code == "inventory_insufficient_stock"
                && await StockWarningAsync(invoice, storeCode) is { } stockWarning)
            {
                if (!IsCurrent(formAtAsk)) return;
                WriteResultText.Text += $" {stockWarning}";
            }
            return;
        }

        // The saved invoice is read back to give a fuller summary. If the read fails or returns
        // nothing, the summary falls back to the number returned by the record call.
        var detail = await sales.GetInvoiceAsync(invoiced.Value.InvoiceId);
        if (!IsCurrent(formAtAsk)) return;

        var subjectDetail = detail.Value;
        // The GST shown is the sum of the three tax parts; for example CGST 900 + SGST 900 + IGST
        // 0 gives 1800 minor units.
        var subject = detail.Ok && subjectDetail is not null
            ? $"Invoiced {customerName} as {subjectDetail.Number}: " +
              $"{SalesWords.Rupees(subjectDetail.TotalMinor)} including " +
              $"{SalesWords.Rupees(subjectDetail.CgstMinor + subjectDetail.SgstMinor + subjectDetail.IgstMinor)}" +
              $" GST, due {subjectDetail.DueOn:dd MMM yyyy}. The goods have left {storeCode} " +
              "and it is posted to the ledger."
            : $"Invoiced {customerName} as {invoiced.Value.Number}. The goods have left " +
              $"{storeCode} and it is posted to the ledger.";

        // What was paid now is recorded against the invoice just made.
        if (received.Count > 0)
        {
            // Payments are recorded only after the invoice exists, because they are posted against
            // its id. The text this returns is appended to the summary.
            subject += " " + await RecordPostingExtrasAsync(sales, invoice,
                invoiced.Value.InvoiceId, subjectDetail, received);
            if (!IsCurrent(formAtAsk)) return;
        }

        // What comes back is recorded against the invoice just made.
        if (backFrom.Count > 0)
        {
            // Returns cite the read-back invoice number when there is one, and otherwise the
            // number from the record call.
            subject += " " + await RecordReturnsAsync(sales, backFrom, invoice,
                subjectDetail?.Number ?? invoiced.Value.Number);
            if (!IsCurrent(formAtAsk)) return;
        }

        Recorded(subject, "invoice", invoiced.Value.InvoiceId);
    }

    /// <summary>Records the order or quotation the form has.</summary>
    private async Task RecordOrderAsync(LegalEntity scope, ISalesReader sales)
    {
        var formAtAsk = CaptureFormRead();
        if (formAtAsk is null) return;

        if (CustomerInput.SelectedItem is not CustomerChoice customer)
        {
            ShowWriteResult("Choose a customer.", true);
            return;
        }

        // A blank date leaves the wanted-on date null.
        DateOnly? wantedOn = default;
        if (Date1Input.Text.Trim().Length > 0)
        {
            if (!TryDate(Date1Input.Text, out var when))
            {
                ShowWriteResult("Enter the date as day, month and year, or leave it blank.", true);
                return;
            }
            wantedOn = when;
        }

        if (!TryCollectLines(false, false, out var invoiceLines, out var problem))
        {
            ShowWriteResult(problem!, true);
            return;
        }

        // An unchecked or indeterminate box counts as not confirmed, so the document is recorded
        // as a quotation.
        var confirmed = ConfirmedInput.IsChecked ?? false;

        // The non-null assertions on item, rate and tax rate rely on TryCollectLines having filled
        // them for every collected line.
        var order = await sales.CreateOrderAsync(new NewSalesOrder(
            Guid.CreateVersion7(),
            scope.LegalEntityId,
            customer.Id,
            null,
            wantedOn,
            confirmed,
            NotesInput.Text,
            invoiceLines
                .Select(line => new SalesOrderLineInput(
                    line.ItemId!.Value,
                    line.Quantity,
                    null,
                    line.RateMinor!.Value,
                    line.TaxRateBp!.Value))
                .ToList()));
        if (!IsCurrent(formAtAsk)) return;
        if (!order.Ok)
        {
            Refused(order.Failure);
            return;
        }

        // Each line is rounded on its own with decimal.Round, which rounds halves to even, and
        // then summed. For example, 2.5 × 1999 = 4997.5, which becomes 4998.
        long worth = invoiceLines.Sum(line => (long)decimal.Round(line.Quantity * line.RateMinor!.Value));
        var kind = confirmed ? "Order" : "Quotation";
        Recorded(
            $"{kind} {order.Value.Number} recorded for {customer.Name}: " +
            $"{(invoiceLines.Count == 1 ? "1 line" : $"{invoiceLines.Count} lines")} " +
            $"worth {SalesWords.Rupees(worth)} before GST." +
            (confirmed ? " It is ready to invoice." : " Confirm it when the customer agrees."),
            confirmed ? "order" : "quotation",
            order.Value.OrderId);
    }

    /// <summary>Confirms the highlighted quotation, cancels it, or closes the order.</summary>
    private async Task ChangeOrderStateAsync(ISalesReader sales)
    {
        var formAtAsk = CaptureFormRead();
        if (formAtAsk is null) return;

        // With no target document, the method returns without a message.
        if (formTarget is not { } id)
            return;

        var reason = ReasonInput.Text.Trim();
        var number = (DocumentList.SelectedItem as SalesRow)?.Number ?? "It";
        // The form is captured before the await so that the summary below matches the action that
        // was actually sent.
        var acting = form;

        // Any form other than CloseOrder or Confirm cancels the order. Confirm does not use the
        // reason.
        var result = acting switch
        {
            SalesForm.CloseOrder => await sales.CloseOrderAsync(id, reason),
            SalesForm.Confirm => await sales.ConfirmOrderAsync(id),
            _ => await sales.CancelOrderAsync(id, reason),
        };
        if (!IsCurrent(formAtAsk)) return;
        if (!result.Ok)
        {
            Refused(result.Failure);
            return;
        }

        var completed = acting switch
        {
            SalesForm.Confirm => $"{number} confirmed. It is an order now, ready to invoice as the goods go.",
            SalesForm.CloseOrder => $"{number} closed. Nothing more will be invoiced against it.",
            _ => $"{number} cancelled.",
        };
        // A confirmed document is always reported as an order. Otherwise the kind comes from the
        // row selected at this point, defaulting to "order".
        Recorded(completed,
            acting == SalesForm.Confirm ? "order" : (DocumentList.SelectedItem as SalesRow)?.Kind ?? "order", id);
    }
}
