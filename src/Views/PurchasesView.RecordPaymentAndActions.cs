/*
 * Records a supplier payment and applies undo, close or cancel actions chosen on the purchases
 * form. Both methods follow the same sequence. They capture a form read, check the inputs and
 * await the purchase reader. A result is thrown away if IsCurrent(read) says the form has moved
 * on, and a failure goes to Refused. On success they build one sentence for Recorded.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using UserControl = System.Windows.Controls.UserControl;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class PurchasesView : UserControl, IComponentConnector, IStyleConnector
{
    private async Task RecordPaymentAsync(LegalEntity scope, IPurchaseReader purchases)
    {
        var read = CaptureFormRead();
        if (read is null) return;
        // The checks run in order: supplier, amount, date, then account. The first one that fails
        // shows its message and stops before anything is sent.
        if (SupplierInput.SelectedItem is not SupplierChoice payee) { ShowWriteResult("Choose the supplier who was paid.", true); return; }
        if (!TryRupees(AmountInput.Text, out var amount) || amount <= 0) { ShowWriteResult("Enter the amount paid, in rupees.", true); return; }
        if (!TryDate(Date1Input.Text, out var when)) { ShowWriteResult("Enter the day it was paid as day, month and year.", true); return; }

        var account = AccountInput.SelectedItem as AccountChoice;
        // The account may be left empty only when settings supply a PaymentAccountId, and the
        // command then carries a null account id.
        if (account is null && settings?.PaymentAccountId is null)
        {
            ShowWriteResult("Choose the account it was paid from.", true);
            return;
        }

        var allocations = Allocate(amount);

        var command = new NewSupplierPayment(Guid.CreateVersion7(), scope!.LegalEntityId, payee.Id,
            when, account?.Id, amount, Text1Input.Text, NotesInput.Text, allocations);
        var result = await purchases.RecordPaymentAsync(command);
        // If the form changed during the await, the result is dropped silently, with no message.
        if (!IsCurrent(read)) return;
        if (!result.Ok) { Refused(result.Failure); return; }

        var covered = allocations.Sum(a => a.AmountMinor);
        // For example, two allocations read "against 2 bills", and none reads "on account".
        var settlement = allocations.Count switch
        {
            0 => "on account",
            1 => $"against {BillNumber(allocations[0].BillId)}",
            _ => $"against {allocations.Count} bills"
        };
        // Example: a payment of 1000 with allocations covering 800 adds the rupee words for 200
        // "of it on account". This is skipped with zero allocations, since the settlement already
        // says "on account".
        var advance = amount > covered && allocations.Count > 0
            ? $", {PurchaseWords.Rupees(amount - covered)} of it on account" : string.Empty;
        // The PAY number appears only when the result carries a FiscalNumber.
        var slip = result.Value.FiscalNumber is { } number ? $" as PAY {number}" : string.Empty;
        var drawnOn = account is not null ? $" from {account.Code}" : string.Empty;
        Recorded($"Paid {PurchaseWords.Rupees(amount)} to {payee.Name}{drawnOn}{slip}, {settlement}{advance}.",
            "payment", result.Value.PaymentId);
    }

    private async Task ApplyFormActionAsync(IPurchaseReader purchases)
    {
        var read = CaptureFormRead();
        if (read is null) return;
        if (formTarget is not { } target) return;

        var reason = ReasonInput.Text.Trim();
        // A reason is required only to undo a bill or receipt, so closing or cancelling accepts an
        // empty one.
        if ((form is PurchasesView.PurchaseForm.UndoBill or PurchasesView.PurchaseForm.UndoReceipt)
            && reason.Length == 0) { ShowWriteResult("Say why, in a few words.", true); return; }

        var named = (DocumentList.SelectedItem as PurchaseRow)?.Number ?? "It";
        // The form value is copied before the await, so both switches use the action that was
        // submitted.
        var action = form;
        CellResult<PurchaseStateChanged> result = action switch
        {
            PurchasesView.PurchaseForm.UndoReceipt => await purchases.ReverseReceiptAsync(target, reason),
            PurchasesView.PurchaseForm.UndoBill => await purchases.ReverseBillAsync(target, reason),
            PurchasesView.PurchaseForm.CloseOrder => await purchases.CloseOrderAsync(target, reason),
            _ => await purchases.CancelOrderAsync(target, reason)
        };
        if (!IsCurrent(read)) return;
        if (!result.Ok) { Refused(result.Failure); return; }
        // The cached entry for the reversed receipt is dropped.
        if (action is PurchasesView.PurchaseForm.UndoReceipt) receiptCache.Remove(target);

        var message = action switch
        {
            PurchasesView.PurchaseForm.UndoReceipt => $"{named} undone: what it put into stock has come out again.",
            PurchasesView.PurchaseForm.UndoBill => $"{named} undone: the payable is reversed in the ledger, and its deliveries can be billed again.",
            PurchasesView.PurchaseForm.CloseOrder => $"{named} closed. Nothing more is expected against it.",
            _ => $"{named} cancelled."
        };
        // When no row is selected, the kind falls back to "order".
        Recorded(message, (DocumentList.SelectedItem as PurchaseRow)?.Kind ?? "order", target);
    }
}
