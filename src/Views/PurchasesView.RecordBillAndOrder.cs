/*
 * These two handlers check the purchases form one field at a time and stop at the first problem,
 * showing a message for it. If every field passes, they build a command and send it through
 * IPurchaseReader. Each handler captures a form-read token before it starts. After every await it
 * returns without a word if IsCurrent rejects that token, so a late answer never lands on a form
 * that has since changed. Both end by calling Recorded with a summary, a kind word and the new id.
 */
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// How the cashier buys: a purchase order to a supplier, the supplier's invoice recorded
/// against the deliveries it covers and posted to the ledger, and payments to suppliers.
/// </summary>
public partial class PurchasesView : UserControl
{
    /// <summary>
    /// Records the supplier's invoice against the deliveries ticked for it.
    /// </summary>
    private async Task RecordBillAsync(LegalEntity scope, IPurchaseReader purchases)
    {
        // A null token ends the handler without any message; the same token is checked again after
        // each await below.
        var read = CaptureFormRead();
        if (read is null)
            return;

        if (SupplierInput.SelectedItem is not SupplierChoice supplier)
        {
            ShowWriteResult("Choose the supplier who sent the invoice.", true);
            return;
        }
        var supplierBillNumber = Text1Input.Text.Trim();
        if (supplierBillNumber.Length == 0)
        {
            ShowWriteResult("Enter the supplier's invoice number.", true);
            return;
        }
        if (!TryDate(Date1Input.Text, out var billDate))
        {
            ShowWriteResult("Enter the invoice's date as day, month and year.", true);
            return;
        }
        // A blank stated date goes to the command as null; only non-blank text has to parse.
        DateOnly? stated = null;
        if (Date2Input.Text.Trim().Length > 0)
        {
            if (!TryDate(Date2Input.Text, out var parsed))
            {
                ShowWriteResult("Enter the bill date as day, month and year, or leave it blank for today.", true);
                return;
            }
            stated = parsed;
        }
        if (TaxInput.SelectedItem is not TaxChoice tax)
        {
            ShowWriteResult("Say how the invoice states its GST.", true);
            return;
        }
        // Unparseable text, zero and negative totals are all refused with the same message.
        if (!TryRupees(AmountInput.Text, out var totalMinor) || totalMinor <= 0)
        {
            ShowWriteResult("Enter the invoice total in rupees, as printed on the invoice.", true);
            return;
        }

        // Awaited only after every field has passed, so a form with a bad field never touches the
        // receipts.
        var receiptLines = await ReceiptLinesToBillAsync();
        // ReceiptLinesToBillAsync yields null when the receipts could not be read and an empty list when
        // none are ticked; the two are told apart so the cashier is either asked to retry or asked
        // to tick a delivery.
        if (!IsCurrent(read))
            return;
        if (receiptLines is null)
        {
            ShowWriteResult("The receipts could not be read from the cell. Try again in a moment.", true, "unreachable");
            return;
        }
        if (receiptLines.Count == 0)
        {
            ShowWriteResult("Tick at least one delivery this invoice covers.", true);
            return;
        }

        // A blank due date goes to the command as null.
        DateOnly? dueOn = null;
        if (!string.IsNullOrWhiteSpace(DueOnInput.Text))
        {
            if (!TryDate(DueOnInput.Text, out var due))
            {
                ShowWriteResult("Enter the due date as day, month and year, or leave it blank for the supplier's terms.", true);
                return;
            }
            dueOn = due;
        }

        // Each attempt gets a fresh Guid.CreateVersion7 id. The arguments are positional, so their
        // order must match NewSupplierBill's parameters.
        var command = new NewSupplierBill(
            Guid.CreateVersion7(),
            scope.LegalEntityId,
            supplier.Id,
            supplierBillNumber,
            billDate,
            stated,
            dueOn,
            tax.Split,
            totalMinor,
            NotesInput.Text,
            receiptLines);

        var result = await purchases.RecordBillAsync(command);
        if (!IsCurrent(read))
            return;
        if (!result.Ok)
        {
            // When Ok is false, Failure is taken to be set.
            Refused(result.Failure!);
            return;
        }

        // The receipts this bill covers are forgotten, so they are read afresh.
        foreach (var line in receiptLines)
            receiptCache.Remove(line.ReceiptId);

        // The stored bill is read back only to enrich the summary. If that read fails, bill stays
        // null and the shorter message uses the number from the record result; the bill itself is
        // already recorded either way.
        var detail = await purchases.GetBillAsync(result.Value!.BillId);
        if (!IsCurrent(read))
            return;
        var bill = detail.Ok ? detail.Value : null;
        // The GST figure is CGST plus SGST plus IGST, for example 900 + 900 + 0 = 1800 minor
        // units. The checked block makes an overflowing sum throw instead of wrapping.
        var summary = bill is null
            ? $"Recorded {supplierBillNumber} from {supplier.Name} as {result.Value.Number}. It is posted to the ledger."
            : $"Recorded {supplierBillNumber} from {supplier.Name} as {bill.Number}: " +
              $"{PurchaseWords.Rupees(bill.TotalMinor)} including {PurchaseWords.Rupees(checked(bill.CgstMinor + bill.SgstMinor + bill.IgstMinor))} GST, " +
              $"due {bill.DueOn:dd MMM yyyy}. It is posted to the ledger.";
        Recorded(summary, "bill", result.Value.BillId);
    }

    /// <summary>Raises a purchase order to a supplier.</summary>
    private async Task RecordOrderAsync(LegalEntity scope, IPurchaseReader purchases)
    {
        var read = CaptureFormRead();
        if (read is null)
            return;

        if (SupplierInput.SelectedItem is not SupplierChoice supplier)
        {
            ShowWriteResult("Choose a supplier.", true);
            return;
        }
        DateOnly? expected = null;
        if (Date1Input.Text.Trim().Length > 0)
        {
            if (!TryDate(Date1Input.Text, out var parsed))
            {
                ShowWriteResult("Enter the expected date as day, month and year, or leave it blank.", true);
                return;
            }
            expected = parsed;
        }
        // againstOrder is false because these lines start a new order; on failure the message from
        // TryCollectLines is shown as it is.
        if (!TryCollectLines(againstOrder: false, out var lines, out var failure))
        {
            ShowWriteResult(failure, true);
            return;
        }
        // List.Find returns the default tuple when no line has an invalid discount. That default
        // has a null Item2, so the test below tells "none found" from a real match.
        var overDiscounted = lines!.Find(line => !line.Item1.DiscountValid);
        if (overDiscounted.Item2 is not null)
        {
            ShowWriteResult(
                $"Enter the discount on {overDiscounted.Item2.Name} as a percentage from 0 to 100, or leave it blank.",
                true);
            return;
        }

        var supplierReference = Text1Input.Text.Trim();
        // Blank is allowed and becomes null in the command; more than 64 characters after trimming
        // is refused.
        if (supplierReference.Length > 64)
        {
            ShowWriteResult("The supplier's quotation number can be at most 64 characters.", true);
            return;
        }

        // The store the goods are to be received into, when one is chosen.
        var store = StoreInput.SelectedItem as StoreChoice;
        // Item4 is unwrapped with .Value, so every collected line must carry it. A line with no
        // GST choice passes a null rate.
        var command = new NewPurchaseOrder(
            Guid.CreateVersion7(),
            scope.LegalEntityId,
            supplier.Id,
            null,
            expected,
            NotesInput.Text,
            lines!.Select(line => new OrderLineInput(
                line.Item2.Id,
                line.Item3,
                null,
                line.Item4!.Value,
                line.Item1.DiscountBp,
                line.Item1.Gst?.RateBp)).ToList(),
            store?.Id,
            supplierReference.Length > 0 ? supplierReference : null);
        var result = await purchases.CreateOrderAsync(command);
        if (!IsCurrent(read))
            return;
        if (!result.Ok)
        {
            Refused(result.Failure!);
            return;
        }
        // The multi-line total adds each line's amount times 100, rounded to minor units, with a
        // missing amount counted as 0. decimal.Round rounds halves to even, so 125.505 becomes
        // 12550, and adding 10.00 gives 13550.
        var summary = lines.Count == 1
            ? $"{PurchaseWords.Quantity(lines[0].Item3, lines[0].Item2.Unit)} of {lines[0].Item2.Name}"
            : $"{lines.Count} lines worth {PurchaseWords.Rupees(lines.Sum(line => (long)decimal.Round(line.Item1.Amount.GetValueOrDefault() * 100m)))} before GST";
        // The expected date prints without a year, for example ", expected by 05 Mar".
        var due = expected is { } expectedDate ? $", expected by {expectedDate:dd MMM}" : string.Empty;
        var intoStore = store is null ? string.Empty : " into " + store.Code;
        Recorded($"Ordered {summary} from {supplier.Name} as {result.Value!.Number}{intoStore}{due}.", "order", result.Value.Id);
    }
}
