/*
 * Fills the form's line drafts from the order chosen in the order picker, on invoice and quotation
 * forms only. On an invoice it first moves the customer and store pickers to the order's customer
 * and warehouse. It then turns each active book line of that order into a draft, fetching any
 * unknown item from the masters hub and resolving its GST rate and accounts. Finally it rebinds
 * the list and refreshes the preview.
 */
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// A member of another version, moved out of SalesView.ReferencesAndInvoiceForms.cs: it fills an invoice from
/// order lines held in the book, through a ledger policy and number culture this version does
/// not hold. <c>OpenOrder_Click</c> fills the lines from the chosen order here. Out of the build.
/// </summary>
public partial class SalesView
{
    private async void OnOrderChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (form is not (SalesForm.Invoice or SalesForm.Quotation)
            || OrderInput.SelectedItem is not SalesOrderChoice choice) return;
        // Picking the empty choice leaves the drafts untouched and only redraws the summary and
        // preview.
        if (choice.Order is null) { RenderSummary(); await RefreshInvoicePreviewAsync(); return; }
        if (form == SalesForm.Invoice            && customers.Find(customer => customer.Id == choice.Order.CustomerId) is { } customer)
        {
            CustomerInput.SelectedItem = customer;
            StoreInput.SelectedItem = stores.Find(store => store.Id == choice.Order.CustomerWarehouseId) ?? StoreInput.SelectedItem;
        }
        // With no book, or no active line on this order, the handler stops before clearing, so the
        // drafts already on the form stay.
        if (book?.Lines.Where(line => line.OrderId == choice.Order.OrderId
            && line.State == SalesLineState.Active).OrderBy(a => a.LineNo).ToList() is not { Count: > 0 } source) return;
        lineDrafts.Clear();
        // This is read after the store picker may have moved to the order's warehouse, so the
        // dispatch flag follows that store.
        var dispatches = SelectedStore()?.CanDispatch == true;
        foreach (var line in source)
        {
            if (items.Find(item => item.Id == line.ItemId) is not { } item)
            {
                await MastersView.Hub.EnsureOpenAsync();
                if (MastersView.Hub.Parties is null) continue;
                var match = await MastersView.Hub.Parties.GetItemAsync(line.ItemId, CancellationToken.None);
                if (match?.ItemId != line.ItemId) continue;
                // The account key joins the account id and its effective-from time in round-trip
                // format with a unit separator; each part is empty when the item has no account.
                item = new ItemChoice(
                    match.ItemId, match.ItemCode, match.Name ?? match.ItemCode,
                    match.UqcCode ?? "NOS", match.TrackingMode, match.HsnSacCode,
                    (match.Account?.AccountId.ToString() ?? "")
                        + "\u001f" + (match.Account?.EffectiveFrom.ToString("O") ?? ""));
                // The item is added unless an entry with both the same id and the same account key
                // is already known.
                if (items.All(known => known.Id != item.Id || known.Account != item.Account)) items.Add(item);
            }
            var calculation = SalesLedgerPolicy.ResolveInvoiceLine(
                item.Account, line.UnitRateMinor, line.GstRateBp, asAt,
                null, null, null, [], HasValidationReferences());
            // A found rate picks the GST choice with that rate, or a copy of the first choice
            // carrying it; with no rate found the first choice is used.
            var gst = calculation.Found!.Value
                ? GstChoices.FirstOrDefault(choice => choice.RateBp == calculation.Line!.GstRateBp)
                    ?? GstChoices[0] with { RateBp = calculation.Line!.GstRateBp }
                : GstChoices[0];
            var draft = NewLine(item, true, line.LineNo, line.UnitRateMinor, dispatches);
            draft.Quantity = NumberCulture.FormatLimbs(line.QuantityLimbs);
            draft.Rate = NumberCulture.MinorToText(line.UnitRateMinor);
            draft.GstRate = gst;
            SalesLedgerPolicy.ApplyInvoiceAccounts(draft, item.Account, line.GstRateBp);
            if (item.Account is null && calculation.Failure!.Value)
                draft.OrderWarning = calculation.Failures![0].Reason switch
                {
                    SalesLedgerPolicy.InvoiceLineFailureReason.UnresolvedRevenueAccount =>
                        "The order doesn’t resolve a valid revenue account.",
                    _ => SalesLedgerPolicy.InvoiceLineMessage(calculation.Failures![0].Reason, 0),
                };
            lineDrafts.Add(draft);
            // At most 500 drafts are built; any further order lines are dropped.
            if (lineDrafts.Count >= 500) break;
        }
        // Setting null first makes the list rebind to the cleared and refilled collection, because
        // assigning the same instance again would not.
        LinesHost.ItemsSource = null;
        LinesHost.ItemsSource = lineDrafts;
        RenderLines();
        await RefreshInvoicePreviewAsync();
    }
}
