/*
 * Records a payment to a supplier from the payment form. It checks the form's supplier, amount,
 * account and bill allocations in turn, and stops at the first failure with a message. It then
 * sends a NewSupplierPayment to the purchase reader. The reply is used only while the form read
 * captured at the start is still current; a refusal is passed to Refused and a success to
 * Recorded.
 */
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Out of the build: RecordPaymentAsync of another version, moved from PurchasesView.RecordBillAndOrder.cs (PartyInput, Amount1Input, TryAllocations: members this version lacks); PurchasesView.RecordPaymentAndActions.cs holds the one that builds.</summary>
public partial class PurchasesView
{

    /// <summary>
    /// Pays a supplier, allocating the amount against one or more of its bills.
    /// </summary>
    private async Task RecordPaymentAsync(LegalEntity scope, IPurchaseReader purchases)
    {
        // A null read ends the method without a message. Otherwise the read is kept so the reply
        // can be checked against it after the await.
        var read = CaptureFormRead();
        if (read is null)
            return;

        if (PartyInput.SelectedItem is not SupplierChoice supplier)
        {
            ShowWriteResult("Choose the supplier being paid.", true);
            return;
        }
        // The amount must parse as rupees into a positive minor-unit value, so blank, zero and
        // negative entries are all refused here.
        if (!TryRupees(Amount1Input.Text, out var totalMinor) || totalMinor <= 0)
        {
            ShowWriteResult("Enter the amount paid in rupees.", true);
            return;
        }
        if (ToAccountInput.SelectedItem is not AccountChoice account)
        {
            ShowWriteResult("Choose the account the money left.", true);
            return;
        }

        // When the allocations are refused, their own failure text is shown as it is.
        if (!TryAllocations(out var allocations, out var allocationFailure))
        {
            ShowWriteResult(allocationFailure, true);
            return;
        }

        // A blank or whitespace-only receipt number is sent as null, not as an empty string.
        var receiptNumber = Text1Input.Text.Trim();
        var command = new NewSupplierPayment(
            Guid.CreateVersion7(),
            scope.LegalEntityId,
            supplier.Id,
            totalMinor,
            account.Id,
            Guid.CreateVersion7(),
            DateOnly.FromDateTime(DateTime.Today),
            allocations,
            receiptNumber.Length > 0 ? receiptNumber : null,
            NotesInput.Text);

        var result = await purchases.RecordPaymentAsync(command);
        // If the form has moved on while the call was awaited, the reply is dropped without any
        // message.
        if (!IsCurrent(read))
            return;
        if (!result.Ok)
        {
            Refused(result.Failure!);
            return;
        }
        // The confirmation reports the allocated sum, not totalMinor. A payment of 5,000 allocated
        // 3,000 and 1,500 reads as paid 4,500 against 2 bills. The checked conversion throws if
        // the sum overflows.
        var recorded = allocations.Sum(allocation => checked((long)allocation.AmountMinor));
        Recorded(
            $"Paid {PurchaseWords.Rupees(recorded)} to {supplier.Name} against {T("{0} bill(s)", allocations.Count)}" +
            $" from {account.Name}.",
            PurchaseReferenceKinds.Payment,
            result.Value!.PaymentId);
    }
}
