/*
 * Sends each purchases form to IPurchaseReader: an order, a goods receipt, a supplier bill, a
 * payment, a return or dispatch, a cancellation with its reason, and the posting-account settings.
 * Most handlers check their inputs in a fixed order and stop at the first gap with an error
 * through ShowWriteResult. They then disable FormSubmit and show Saving... while awaiting the
 * write, and put the earlier label back in finally. A successful write goes to Recorded with the
 * document kind and its new id, or closes the form and reloads, and a refusal goes to Refused.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Out of the build: the seven Submit*Async of another version, moved from PurchasesView.Lifecycle.cs (they call reader methods and inputs this version lacks).</summary>
public partial class PurchasesView
{
    private async Task SubmitOrderAsync(IPurchaseReader purchases, LegalEntity scope)
    {
        // The lines are checked before the supplier and the date, so a line problem is the first
        // message shown. The handler takes problem as non-null whenever this returns false.
        if (!TryCollectLines(false, out var lines, out var problem))
        {
            ShowWriteResult(problem!, true);
            return;
        }

        var supplier = (SupplierChoice?)SupplierInput.SelectedItem;
        if (supplier is null)
        {
            ShowWriteResult("Choose the supplier.", true);
            return;
        }

        // TryDate must accept the text. The message asks for day, month and year in that order.
        if (!TryDate(DateInput.Text, out var date))
        {
            ShowWriteResult("Enter the order date as day month year, for example 24/1/2026.", true);
            return;
        }

        // The label is kept so it can be put back. If the label is not text, the handler stops
        // without saving and without a message.
        if (FormSubmit.Content is not string before)
        {
            return;
        }

        // The disabled button blocks a second click during the await. finally re-enables it even
        // if the call throws.
        FormSubmit.IsEnabled = false;
        FormSubmit.Content = "Saving...";
        try
        {
            // A line with no rate is sent at 0.
            var result = await purchases.PlaceOrderAsync(scope.LegalEntityId, supplier.PartyId, date, TaxInput.SelectedValue as string, lines.Select(line => new PurchaseOrderLine(line.Item.ItemId, line.Quantity, line.Rate ?? 0)).ToList());
            if (result.Ok)
            {
                Recorded($"Order {result.Value!.OrderNumber} placed with {supplier.DisplayName}.", PurchaseKinds.Order, result.Value.PurchaseOrderId);
            }
            else
            {
                Refused(result.Failure!);
            }
        }
        finally
        {
            FormSubmit.IsEnabled = true;
            FormSubmit.Content = before;
        }
    }

    private async Task SubmitReceiptAsync(IPurchaseReader purchases, LegalEntity scope)
    {
        if (!TryCollectLines(false, out var lines, out var problem))
        {
            ShowWriteResult(problem!, true);
            return;
        }

        var supplier = (SupplierChoice?)SupplierInput.SelectedItem;
        if (supplier is null)
        {
            ShowWriteResult("Choose the supplier.", true);
            return;
        }

        // Unlike an order, a receipt needs the store the goods land in.
        var store = (StoreChoice?)StoreInput.SelectedItem;
        if (store is null)
        {
            ShowWriteResult("Choose the store the goods land in.", true);
            return;
        }

        if (!TryDate(DateInput.Text, out var date))
        {
            ShowWriteResult("Enter the receipt date as day month year.", true);
            return;
        }

        if (FormSubmit.Content is not string before)
        {
            return;
        }

        FormSubmit.IsEnabled = false;
        FormSubmit.Content = "Saving...";
        try
        {
            // Tracking data goes only where it applies. Serials are generated only for a tracked
            // serial-mode line with generation on, and the serial model only when generation is
            // on. An untracked line is always sent as good, and an OEM warranty goes only with a
            // tracked line that has new serials.
            var result = await purchases.ReceiveAsync(scope.LegalEntityId, supplier.PartyId, store.StoreId, date, DeliveryNoteInput.Text.Trim(), TaxInput.SelectedValue as string, lines.Select(line => new PurchaseReceiptLine(line.Item.ItemId, line.Quantity, line.Rate ?? 0, lot: line.Lot, generateSerials: line.Draft.Tracked && line.Draft.TrackingMode == "serial" && line.Draft.GenerateSerials, serialModelId: line.Draft.GenerateSerials ? line.Draft.SerialModel?.ItemModelId : null, serials: line.Serials, condition: line.Draft.Tracked ? line.Draft.Condition : "good", oemWarrantyId: line.Draft.NewSerials && line.Draft.Tracked ? line.Draft.OemWarrantyId : null)).ToList());
            if (result.Ok)
            {
                Recorded($"Stock received from {supplier.DisplayName}.", PurchaseKinds.Receipt, result.Value!.GoodsReceiptId);
            }
            else
            {
                Refused(result.Failure!);
            }
        }
        finally
        {
            FormSubmit.IsEnabled = true;
            FormSubmit.Content = before;
        }
    }

    private async Task SubmitBillAsync(IPurchaseReader purchases, LegalEntity scope)
    {
        if (!TryCollectLines(false, out var lines, out var problem))
        {
            ShowWriteResult(problem!, true);
            return;
        }

        var supplier = (SupplierChoice?)SupplierInput.SelectedItem;
        if (supplier is null)
        {
            ShowWriteResult("Choose the supplier.", true);
            return;
        }

        var store = (StoreChoice?)StoreInput.SelectedItem;
        if (store is null)
        {
            ShowWriteResult("Choose the store written on the bill.", true);
            return;
        }

        if (!TryDate(DateInput.Text, out var date))
        {
            ShowWriteResult("Enter the bill date as day month year.", true);
            return;
        }

        // The bill number must have text after trimming, and the trimmed text is what is sent.
        if (BillNumberInput.Text.Trim().Length == 0)
        {
            ShowWriteResult("Enter the bill number.", true);
            return;
        }

        if (FormSubmit.Content is not string before)
        {
            return;
        }

        FormSubmit.IsEnabled = false;
        FormSubmit.Content = "Saving...";
        try
        {
            // The bill's lines are built exactly as a receipt's, with the same tracking rules.
            var result = await purchases.RecordBillAsync(scope.LegalEntityId, supplier.PartyId, store.StoreId, BillNumberInput.Text.Trim(), date, TaxInput.SelectedValue as string, lines.Select(line => new PurchaseReceiptLine(line.Item.ItemId, line.Quantity, line.Rate ?? 0, lot: line.Lot, generateSerials: line.Draft.Tracked && line.Draft.TrackingMode == "serial" && line.Draft.GenerateSerials, serialModelId: line.Draft.GenerateSerials ? line.Draft.SerialModel?.ItemModelId : null, serials: line.Serials, condition: line.Draft.Tracked ? line.Draft.Condition : "good", oemWarrantyId: line.Draft.NewSerials && line.Draft.Tracked ? line.Draft.OemWarrantyId : null)).ToList());
            if (result.Ok)
            {
                Recorded($"Bill {result.Value!.BillNumber} recorded for {result.Value.Amount.ToRupee()}.", PurchaseKinds.Bill, result.Value.PurchaseBillId);
            }
            else
            {
                Refused(result.Failure!);
            }
        }
        finally
        {
            FormSubmit.IsEnabled = true;
            FormSubmit.Content = before;
        }
    }

    private async Task SubmitPaymentAsync(IPurchaseReader purchases, LegalEntity scope)
    {
        var supplier = (SupplierChoice?)SupplierInput.SelectedItem;
        // A payment has no lines. A missing supplier and a blank amount share one message, and
        // both are checked before the amount is read.
        if (supplier is null || AmountInput.Text.Trim().Length == 0)
        {
            ShowWriteResult("Enter the supplier and the amount paid.", true);
            return;
        }

        // The paise that TryRupees gives must be above zero, so zero or a negative amount is
        // refused.
        if (!TryRupees(AmountInput.Text, out var paise) || paise <= 0)
        {
            ShowWriteResult("Enter the amount in whole rupees, for example 25000.50.", true);
            return;
        }

        if (!TryDate(DateInput.Text, out var date))
        {
            ShowWriteResult("Enter the payment date as day month year.", true);
            return;
        }

        if (FormSubmit.Content is not string before)
        {
            return;
        }

        FormSubmit.IsEnabled = false;
        FormSubmit.Content = "Saving...";
        try
        {
            // With no mode chosen, the payment goes as LedgerMode.Upi.
            var result = await purchases.RecordPaymentAsync(scope.LegalEntityId, supplier.PartyId, date, (LedgerMode)(ModeInput.SelectedValue ?? LedgerMode.Upi), paise, Blank(ReferenceInput.Text), true);
            if (result.Ok)
            {
                Recorded($"{paise.ToRupee()} recorded for {supplier.DisplayName}.", PurchaseKinds.Payment, result.Value!.PurchasePaymentId);
            }
            else
            {
                Refused(result.Failure!);
            }
        }
        finally
        {
            FormSubmit.IsEnabled = true;
            FormSubmit.Content = before;
        }
    }

    /// <summary>
    /// Returns take one of two routes: a dispatch to a stockist or exchanger with a receiving
    /// store, or a return against an earlier purchase. Both share the date check, the typed-serial
    /// checks and, when nothing else names the goods, a quantity.
    /// </summary>
    private async Task SubmitReturnAsync(IPurchaseReader purchases)
    {
        if (!TryDate(DateInput.Text, out var date))
        {
            ShowWriteResult("Enter the return date as day month year.", true);
            return;
        }

        // Each entry of the lines box is one serial, as the message below asks.
        var typed = Lines(LinesInput.Text);
        if (typed.Count > 0)
        {
            // Serials may be typed only for a receipt with SerialCheck ticked. Their count must
            // equal the receipt lines that can still come back, so three returnable lines need
            // exactly three serials.
            if (SerialCheck.IsChecked != true || SourceInput.SelectedValue as string != ReturnSource.Receipt || typed.Count != returnLines.Count(line => line.Returnable > 0))
            {
                ShowWriteResult("Type one serial number a line and match the boxes in the receipt when returning by serial.", true);
                return;
            }

            // The set starts with the returnable lines' numbers. HashSet.Add returns false for a
            // value already present, ignoring case, and any such typed value stops the submit.
            var serialSeen = new HashSet<string>(returnLines.Where(line => line.Returnable > 0).Select(line => line.LineNumber), StringComparer.OrdinalIgnoreCase);
            if (typed.Any(serial => !serialSeen.Add(serial)))
            {
                ShowWriteResult("Each serial comes back once. Type every returning serial a single time.", true);
                return;
            }
        }

        var quantity = 0m;
        // A quantity is asked for only when neither serials nor returnable lines say what is
        // coming back. It must parse in the current culture and be above zero.
        if (typed.Count == 0 && !returnLines.Any(line => line.Returnable > 0))
        {
            if (QtyInput.Text.Trim().Length == 0 || !decimal.TryParse(QtyInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out quantity) || quantity <= 0)
            {
                ShowWriteResult("Enter the quantity coming back.", true);
                return;
            }
        }

        // A rate that TryRupees reads becomes the return rate. A blank or unreadable rate leaves
        // it null.
        var rate = RateInput.Text.Trim().Length > 0 && TryRupees(RateInput.Text, out var paise) ? (decimal?)paise : null;
        // With nothing chosen the kind is a plain return. A dispatch takes the branch below and
        // returns before the purchase checks.
        var kind = KindInput.SelectedValue as string ?? ReturnKind.Return;
        if (kind == ReturnKind.Dispatch)
        {
            var type = SupplierTypeInput.SelectedValue as string ?? ReturnSupplier.Stockist;
            // A dispatch needs a delivery party, a receiving store chosen as a StoreChoice and,
            // except for an exchanger, a rate above zero. A null rate makes rate <= 0 false, so
            // only a read rate of zero or less stops it here.
            if (DeliveryPartyInput.SelectedValue is not Guid delivery || ReceiverInput.SelectedValue is not Guid receiver || ReceiverInput.SelectedItem is not StoreChoice receivingStore || (rate <= 0 && type != ReturnSupplier.Exchanger))
            {
                ShowWriteResult(type == ReturnSupplier.Exchanger ? "Choose the party and the store returning the batteries." : "Choose the stockist/company and the store, set the trade price. External suppliers and warranty are case-by-case until approved.", true);
                return;
            }

            if (FormSubmit.Content is not string before)
            {
                return;
            }

            FormSubmit.IsEnabled = false;
            FormSubmit.Content = "Saving...";
            try
            {
                // The first match wins: a quantity gives Rough, typed serials give Named, and
                // otherwise each returnable line goes with its returnable amount.
                var then = quantity > 0 ? PurchaseReturnLine.Rough(quantity) : typed.Count > 0 ? PurchaseReturnLine.Named(typed) : PurchaseReturnLine.Returning(returnLines.Where(line => line.Returnable > 0).Select(line => (line.LineNumber, line.Returnable)));
                // An exchanger's dispatch is sent as exchange and any other as
                // ReturnKind.Dispatch. UserWords supplies the type's description.
                var result = await purchases.ProcessReturnAsync(entity!.LegalEntityId, UserWords.Describe(type), delivery, SourceInput.SelectedValue as string, type == ReturnSupplier.Exchanger ? "exchange" : ReturnKind.Dispatch, date, Blank(DeliveryNoteInput.Text), Blank(ReasonInput.Text), then, receivingStore.StoreId, receiver, rate, Blank(BillNumberInput.Text));
                if (result.Ok)
                {
                    // A dispatch ends by closing the form, showing the GRN and RTV numbers and
                    // reloading, rather than through Recorded.
                    CloseForm();
                    ShowWriteResult($"Return GRN {result.Value!.GoodsReceiptNumber} posted (RTV {result.Value.RtvNumber}/{result.Value.NatureOfDocument}).", false);
                    Load();
                }
                else
                {
                    Refused(result.Failure!);
                }
            }
            finally
            {
                FormSubmit.IsEnabled = true;
                FormSubmit.Content = before;
            }

            return;
        }

        var original = (PurchaseChoice?)OriginalInput.SelectedItem;
        if (original is null || SourceInput.SelectedValue is not string sourceKind)
        {
            ShowWriteResult("Choose the purchase being returned.", true);
            return;
        }

        // Without returnable lines, the quantity must fit what is left of the purchase: 10
        // received and 3 returned allow at most 7.
        if (!returnLines.Any(line => line.Returnable > 0) && (quantity <= 0 || quantity > (decimal)(original.Received - original.Returned)))
        {
            ShowWriteResult($"Only {(decimal)(original.Received - original.Returned)} {original.Unit} of this purchase can still come back.", true);
            return;
        }

        if (FormSubmit.Content is not string again)
        {
            return;
        }

        FormSubmit.IsEnabled = false;
        FormSubmit.Content = "Saving...";
        try
        {
            PurchaseReturnLine then;
            // A bill return with returnable lines sends each line whose quantity is above zero,
            // with its own rate, condition and warranty. A receipt return with returnable lines
            // and no serials sends each line's returnable amount.
            if (sourceKind == ReturnSource.Bill && returnLines.Any(line => line.Returnable > 0))
            {
                then = PurchaseReturnLine.Hand(returnLines.Where(line => line.Quantity > 0).Select(line => (line.LineNumber, line.Quantity, line.Rate, line.Condition, line.OemWarrantyId)).ToList());
            }
            else if (sourceKind == ReturnSource.Receipt && returnLines.Any(line => line.Returnable > 0) && typed.Count == 0)
            {
                then = PurchaseReturnLine.Returning(returnLines.Where(line => line.Returnable > 0).Select(line => (line.LineNumber, line.Returnable)));
            }
            else if (typed.Count == returnLines.Count(line => line.Returnable > 0))
            {
                then = PurchaseReturnLine.Named(typed);
            }
            else
            {
                then = PurchaseReturnLine.Rough(quantity);
            }

            // Only a return against a bill reverses the entry. The bill number box supplies the
            // credit note number.
            var result = await purchases.ReturnAsync(original.PurchaseId, date, sourceKind, Blank(DeliveryNoteInput.Text), Blank(ReasonInput.Text), then, reverseEntry: sourceKind == ReturnSource.Bill, rate: rate, creditNoteNumber: Blank(BillNumberInput.Text));
            if (result.Ok)
            {
                // A no-supply return is recorded under its own kind, and any other return as a
                // plain return.
                Recorded($"{result.Value!.Quantity} {original.Unit} of {original.ItemName} sent back to {original.SupplierName}.", kind == ReturnKind.NoSupply ? PurchaseKinds.NoSupply : PurchaseKinds.Return, result.Value.PurchaseReturnId);
            }
            else
            {
                Refused(result.Failure!);
            }
        }
        finally
        {
            FormSubmit.IsEnabled = true;
            FormSubmit.Content = again;
        }
    }

    /// <summary>
    /// Cancels the document held in formTarget, of the kind in pendingKind, with the typed reason.
    /// It does nothing while no target is set.
    /// </summary>
    private async Task SubmitReasonOnlyAsync(IPurchaseReader purchases)
    {
        if (formTarget is not { } id)
        {
            return;
        }

        // Here a label that is not text is kept as null instead of stopping the handler, and
        // finally puts that null back.
        var before = FormSubmit.Content as string;
        FormSubmit.IsEnabled = false;
        FormSubmit.Content = "Saving...";
        try
        {
            var reason = Blank(ReasonInput.Text);
            // pendingKind picks the cancel call. Any other kind yields null, and the handler
            // returns without a message after finally re-enables the button.
            var result = pendingKind switch
            {
                PurchaseKinds.Order => await purchases.CancelOrderAsync(id, reason),
                PurchaseKinds.Receipt => await purchases.CancelReceiptAsync(id, reason),
                PurchaseKinds.Bill => await purchases.CancelBillAsync(id, reason),
                PurchaseKinds.Payment => await purchases.CancelPaymentAsync(id, reason),
                _ => null
            };
            if (result is null)
            {
                return;
            }

            if (result.Ok)
            {
                Recorded("The entry was cancelled. Nothing was erased.", pendingKind!, id);
            }
            else
            {
                Refused(result.Failure!);
            }
        }
        finally
        {
            FormSubmit.IsEnabled = true;
            FormSubmit.Content = before;
        }
    }

    /// <summary>
    /// Saves the company's posting accounts. All three boxes must hold a chosen AccountChoice
    /// before anything is sent.
    /// </summary>
    private async Task SubmitSettingsAsync(IPurchaseReader purchases, LegalEntity scope)
    {
        var salesCredit = ((AccountChoice?)SalesCreditInput.SelectedItem)?.AccountId;
        var payments = ((AccountChoice?)PaymentInput.SelectedItem)?.AccountId;
        var tax = ((AccountChoice?)TaxAccountInput.SelectedItem)?.AccountId;
        if (salesCredit is not { } payable || payments is not { } paymentAccount || tax is not { } receivable)
        {
            ShowWriteResult("Choose all three accounts before saving.", true);
            return;
        }

        if (FormSubmit.Content is not string before)
        {
            return;
        }

        FormSubmit.IsEnabled = false;
        FormSubmit.Content = "Saving...";
        try
        {
            // The accounts are passed as payable, payment and receivable, taken from the
            // sales-credit, payment and tax boxes in that order.
            var result = await purchases.SetSettingsAsync(scope.LegalEntityId, payable, paymentAccount, receivable);
            if (result.Ok)
            {
                // As with a dispatch, success closes the form, shows a note and reloads.
                CloseForm();
                ShowWriteResult("The posting accounts were saved.", false);
                Load();
            }
            else
            {
                Refused(result.Failure!);
            }
        }
        finally
        {
            FormSubmit.IsEnabled = true;
            FormSubmit.Content = before;
        }
    }

}
