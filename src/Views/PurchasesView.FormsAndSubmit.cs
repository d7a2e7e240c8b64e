/*
 * Sets up the purchase forms in the view and sends them off. Each Prepare method shows the rows a
 * form needs and fills in its labels and defaults. The payment hint and the bill preview are
 * rewritten as the user edits. Submit sends the open form to its recording method. The methods
 * share view state: the open form and its target, the bill checks, the return lines, and the
 * loaded book, accounts and settings. PreparePay has to pick the supplier before
 * RebuildBillChecks, and rebuild the checks before RenderAllocation, because each step reads what
 * the one before it set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class PurchasesView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Writes the note under the bill form from the computed preview. If there is no preview yet,
    /// it asks for deliveries while none are ticked.
    /// </summary>
    private void RenderBillPreview()
    {
        if (form != PurchaseForm.Bill)
            return;

        var summary = preview;
        if (summary is null)
        {
            // The prompt is shown only while no delivery is ticked. If boxes are ticked but there
            // is no preview, the note is hidden.
            PreviewNote.Visibility =
                checks.Any(check => check.Checked) ? Visibility.Collapsed : Visibility.Visible;
            PreviewNote.Text = "Tick the deliveries this invoice covers.";
            return;
        }

        // If CGST plus SGST is above zero, the pair is shown. Otherwise IGST is shown if it is
        // positive, and failing that the text says "no GST".
        var gst = summary.CgstMinor + summary.SgstMinor > 0
            ? $"CGST {PurchaseWords.Rupees(summary.CgstMinor)} + SGST {PurchaseWords.Rupees(summary.SgstMinor)}"
            : summary.IgstMinor > 0 ? $"IGST {PurchaseWords.Rupees(summary.IgstMinor)}" : "no GST";
        var text = $"Comes to {PurchaseWords.Rupees(summary.TotalMinor)}: goods {PurchaseWords.Rupees(summary.TaxableMinor)} + {gst}";
        if (summary.RoundOffMinor != 0)
            text += $", rounded by {summary.RoundOffMinor / 100m:+0.00;−0.00}";
        text += ".";
        if (billLinesAsOrdered > 0)
            text += billLinesAsOrdered == 1
                ? " One line takes the GST its order stated."
                : $" {billLinesAsOrdered} lines take the GST their order stated.";

        // The typed invoice is compared with the lines' total in paise. A gap over 100 paise (one
        // rupee) gets a warning. A smaller gap, such as 50 paise, is reported as round-off.
        if (TryRupees(AmountInput.Text, out var invoice) && invoice != summary.TotalMinor)
        {
            var difference = invoice - summary.TotalMinor;
            text += Math.Abs(difference) > 100
                ? $" The invoice says {PurchaseWords.Rupees(invoice)}, which is " +
                  $"{PurchaseWords.Rupees(Math.Abs(difference))} {(difference > 0 ? "more" : "less")} than the lines " +
                  "come to. Check the rates and the GST before recording."
                : $" The invoice says {PurchaseWords.Rupees(invoice)}; the {Math.Abs(difference)} paise difference " +
                  "is taken up as round-off.";
        }

        PreviewNote.Visibility = Visibility.Visible;
        PreviewNote.Text = text;
    }
    /// <summary>
    /// If the form targets a bill, its supplier is chosen. Otherwise the supplier comes from the
    /// selected row, falling back to the first supplier in the list.
    /// </summary>
    private void PreparePay()
    {
        FormNote.Text = string.Empty;
        Show(SupplierRow, ChecksRow, AccountRow, AmountRow, DatesRow, Text1Row, NotesRow);
        SupplierInput.ItemsSource = suppliers;
        var billId = formTarget;
        var bill = billId is null ? null : book?.Bills.FirstOrDefault(candidate => candidate.BillId == billId);
        SupplierInput.SelectedItem = bill is null
            ? SelectedRowSupplier() ?? suppliers.FirstOrDefault()
            : suppliers.Find(supplier => supplier.Id == bill.SupplierId);
        ChecksLabel.Text = "Bills this pays";
        AccountInput.ItemsSource = accounts;
        // The saved payment account is used when it is in the list, otherwise the first account.
        AccountInput.SelectedItem =
            accounts.Find(account => account.Id == settings?.PaymentAccountId) ?? accounts.FirstOrDefault();
        AmountLabel.Text = "Amount paid (₹)";
        Date1Label.Text = "Paid on";
        Date1Input.Text = Day(asAt);
        Date2Row.Visibility = Visibility.Collapsed;
        Text1Label.Text = "Bank reference (UTR, cheque no.)";
        // A null id ticks every outstanding bill of the supplier. A bill id ticks only that bill.
        RebuildBillChecks(bill?.BillId);
        RenderAllocation(defaultAmount: true);
        FormSubmit.Content = "Record payment";
        AmountInput.Focus();
    }

    /// <summary>The unpaid posted bills with who owes what to this supplier, the picked
    /// one ticked, or all of them when none is picked. A supplier with nothing outstanding
    /// gets an empty list and a note.</summary>
    private void RebuildBillChecks(Guid? checkedId)
    {
        var supplierId = (SupplierInput.SelectedItem as SupplierChoice)?.Id;
        // Only the chosen supplier's posted bills that still owe something are kept. They are
        // sorted by due date, earliest first, and Allocate pays them in this order.
        checks = (book?.Bills ?? [])
            .Where(bill => bill.SupplierId == supplierId &&
                bill.State == "posted" && bill.OutstandingMinor > 0)
            .OrderBy(bill => bill.DueOn)
            .Select(bill => new DocumentCheck(
                bill.BillId,
                $"{bill.Number}  ·  {PurchaseWords.Rupees(bill.OutstandingMinor)} owing  ·  due {bill.DueOn:dd MMM}",
                bill.OutstandingMinor,
                checkedId is null || bill.BillId == checkedId))
            .ToList();
        ChecksHost.ItemsSource = checks;
        ChecksNote.Text = checks.Count == 0
            ? "Nothing is owed to this supplier. A payment now stays on account."
            : string.Empty;
    }
    /// <summary>
    /// Pays the ticked bills in list order. Each bill gets the smaller of what it owes and what
    /// remains. For example, 15,000 paise against ticked bills owing 10,000 and 8,000 gives 10,000
    /// and 5,000. An amount of zero or less gives an empty list. Any money left over is not
    /// returned; the caller works it out.
    /// </summary>
    private List<PaymentAllocation> Allocate(long amount)
    {
        var allocations = new List<PaymentAllocation>();
        var left = amount;
        foreach (var check in checks.Where(check => check.Checked))
        {
            if (left <= 0)
                break;
            var applied = Math.Min(check.AmountMinor, left);
            allocations.Add(new PaymentAllocation(check.Id, applied));
            left -= applied;
        }
        return allocations;
    }

    /// <summary>Keeps the hint under the amount paid in step with what is being paid, and says
    /// how it reads. With <paramref name="defaultAmount"/> the amount is also made to agree
    /// with the bills ticked, which is what a payer expects when the amount is blank.</summary>
    private void RenderAllocation(bool defaultAmount)
    {
        if (form != PurchaseForm.Pay)
            return;
        var owing = checks.Where(check => check.Checked).Sum(check => check.AmountMinor);
        if (defaultAmount)
            AmountInput.Text = owing > 0 ? (owing / 100m).ToString("0.##") : string.Empty;

        // If the amount cannot be read or is not positive, only the total owing on the ticked
        // bills is shown.
        if (!TryRupees(AmountInput.Text, out var amount) || amount <= 0)
        {
            AmountHint.Text = owing <= 0 ? string.Empty : $"{PurchaseWords.Rupees(owing)} is owing on the ticked bills.";
            return;
        }

        var allocations = Allocate(amount);
        var applied = allocations.Sum(allocation => allocation.AmountMinor);
        var against = allocations.Count switch
        {
            0 => "nothing set against a bill",
            1 => $"set against {BillNumber(allocations[0].BillId)}",
            _ => $"set against {allocations.Count} bills"
        };

        // Applied never exceeds the amount, so this test holds exactly when every paisa was set
        // against bills. The rest is reported as staying on account.
        AmountHint.Text = amount <= applied
            ? $"{PurchaseWords.Rupees(applied)} {against}."
            : $"{PurchaseWords.Rupees(applied)} {against}; {PurchaseWords.Rupees(amount - applied)} " +
              "stays on account with the supplier.";
    }

    /// <summary>The number on a bill the payment will be charged to, for the running note.</summary>
    private string BillNumber(Guid billId) =>
        (book?.Bills ?? []).FirstOrDefault(bill => bill.BillId == billId)?.Number ?? "the bill";
    /// <summary>
    /// Takes a read token before the await and clears the old lines. A slow lookup that finishes
    /// after the user has moved on then changes nothing.
    /// </summary>
    private async Task PrepareReturnAsync()
    {
        var read = CaptureFormRead();
        if (read is null)
            return;

        FormNote.Text = string.Empty;
        Show(ReturnLinesRow, DatesRow, ReasonRow);
        Date1Label.Text = "Returned on";
        Date1Input.Text = Day(asAt);
        Date2Row.Visibility = Visibility.Collapsed;
        ReasonLabel.Text = "Why it is going back";
        FormSubmit.Content = "Send back";
        returnLines = [];
        ReturnLinesHost.ItemsSource = returnLines;

        // The form target is the receipt id. With no target the receipt stays null and the error
        // note is shown.
        var receipt = formTarget is { } receiptId ? await CachedReceiptAsync(receiptId) : null;
        // Stops if another read started or a different form opened during the await.
        if (!IsCurrent(read) || form != PurchaseForm.Return)
            return;
        if (receipt is null)
        {
            FormNote.Text = "The receipt could not be read from the cell. Try again in a moment.";
            return;
        }

        // Lines that are already reversed or fully returned are left out. The starting status is
        // the first one when the line has a lot code, and the second one otherwise.
        returnLines = [..receipt.Lines
            .Where(line => line.ReversalMovementId is null && line.ReturnedQuantity < line.Quantity)
            .Select(line => new ReturnLineDraft(
                line,
                ReturnStatuses,
                line.LotCode is not null and not [] ? ReturnStatuses[0] : ReturnStatuses[1]))];
        ReturnLinesHost.ItemsSource = returnLines;
        if (returnLines.Count == 0)
            FormNote.Text = "Everything on this receipt has already gone back.";
        ReasonInput.Focus();
    }

    /// <summary>Undoing a receipt, undoing a bill and closing or cancelling an order all
    /// take one reason and nothing else.</summary>
    private void PrepareReasonOnly(PurchaseForm kind)
    {
        // Uses the selected row's number in the texts, or "this" when no purchase row is selected.
        var token = (DocumentList.SelectedItem as PurchaseRow)?.Number ?? "this";
        var (title, note, action) = kind switch
        {
            PurchaseForm.UndoReceipt => ($"Undo {token}",
                "The stock it put away comes out again, exactly as it went in, and the receipt is " +
                "marked undone. Say why.", "Undo it"),
            PurchaseForm.UndoBill => ($"Undo {token}",
                "The payable it posted is reversed in the ledger and its receipts can be billed again. " +
                "Say why.", "Undo it"),
            PurchaseForm.CloseOrder => ($"Close {token}",
                "Nothing more is expected against it; what has come stays received. Say why, if you like.",
                "Close it"),
            _ => ($"Cancel {token}", "The order is withdrawn before anything arrived. Say why, if you like.",
                "Cancel it")
        };
        FormTitle.Text = title;
        FormNote.Text = note;
        FormSubmit.Content = action;
        Show(ReasonRow);
        ReasonLabel.Text = "Reason";
        ReasonInput.Focus();
    }
    /// <summary>
    /// All six account pickers share one account list.
    /// </summary>
    private void PrepareSettings()
    {
        FormNote.Text = string.Empty;
        Show(SettingsRows);
        foreach (var box in new[]
        {
            PurchasesAccountInput, CgstAccountInput, SgstAccountInput,
            IgstAccountInput, PayablesAccountInput, PaymentAccountInput
        })
            box.ItemsSource = accounts;
        // Each saved account id is used when it still exists. Otherwise the first account whose
        // name contains a keyword is used. Due days default to 30.
        PurchasesAccountInput.SelectedItem = Account(settings?.PurchasesAccountId) ?? GuessAccount("purchase");
        CgstAccountInput.SelectedItem = Account(settings?.InputCgstAccountId) ?? GuessAccount("cgst");
        SgstAccountInput.SelectedItem = Account(settings?.InputSgstAccountId) ?? GuessAccount("sgst");
        IgstAccountInput.SelectedItem = Account(settings?.InputIgstAccountId) ?? GuessAccount("igst");
        PayablesAccountInput.SelectedItem = Account(settings?.PayablesAccountId) ?? GuessAccount("payable");
        PaymentAccountInput.SelectedItem = Account(settings?.PaymentAccountId) ?? GuessAccount("bank");
        DueDaysInput.Text = (settings?.DueDays ?? 30).ToString();
        FormSubmit.Content = "Save";
        PurchasesAccountInput.Focus();
    }
    private AccountChoice? Account(Guid? accountId) => accountId is null
        ? null
        : accounts.Find(account => account.Id == accountId);

    /// <summary>
    /// Ignores case and returns the first match in list order, or null when no account name
    /// matches.
    /// </summary>
    private AccountChoice? GuessAccount(string word) =>
        accounts.Find(account => account.Name.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The button's event handler only awaits the submit task.
    /// </summary>
    private async void OnFormSubmit(object sender, RoutedEventArgs e)
    {
        await SubmitFormAsync();
    }
    private async Task SubmitFormAsync()
    {
        // Receive and UndoReceipt need the receive right, Pay needs the pay right, and every other
        // form needs the buy right. With no form open, nothing is submitted.
        var canSubmit = form switch
        {
            PurchaseForm.Receive or PurchaseForm.UndoReceipt => canReceive,
            PurchaseForm.Pay => canPay,
            PurchaseForm.None => false,
            _ => canBuy
        };
        // A disabled button blocks a second submit while one is running. The reader and entity are
        // copied into locals, so the whole submit uses the same instances.
        if (!canSubmit || !FormSubmit.IsEnabled || reader is not { } purchases ||
            entity is not { } scope)
            return;
        // Snapshots the form and reference generations. The finally block can then tell whether
        // the view changed during the awaits.
        var generation = formGeneration;
        var access = referenceGeneration;
        FormSubmit.IsEnabled = false;
        try
        {
            switch (form)
            {
                case PurchaseForm.NewOrder:
                    await RecordOrderAsync(scope, purchases);
                    break;
                case PurchaseForm.Receive:
                    await SaveReceiptAsync(scope, purchases);
                    break;
                case PurchaseForm.Bill:
                    await RecordBillAsync(scope, purchases);
                    break;
                case PurchaseForm.Pay:
                    await RecordPaymentAsync(scope, purchases);
                    break;
                case PurchaseForm.Return:
                    // Return is the only form that does not take the legal entity scope.
                    await SaveReturnAsync(purchases);
                    break;
                case PurchaseForm.Settings:
                    await SaveSettingsAsync(purchases, scope);
                    break;
                case PurchaseForm.UndoReceipt:
                case PurchaseForm.UndoBill:
                case PurchaseForm.CloseOrder:
                case PurchaseForm.CancelOrder:
                    await ApplyFormActionAsync(purchases);
                    break;
            }
        }
        finally
        {
            // The button is turned back on only if the same form, references, reader and entity
            // are still current. Otherwise this method leaves it alone.
            if (generation == formGeneration && access == referenceGeneration &&
                ReferenceEquals(reader, purchases) && entity?.LegalEntityId == scope.LegalEntityId)
                FormSubmit.IsEnabled = true;
        }
    }
}
