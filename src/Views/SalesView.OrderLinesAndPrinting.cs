/*
 * Builds stock notes for a new invoice, fills the invoice's line drafts from the uninvoiced part
 * of a chosen sales order, and opens a print preview for a listed document. Each async path
 * records the form read or load generation it started under and checks it after awaiting. If it
 * has changed, the path stops without touching the form. Order loading clears and rebuilds
 * lineDrafts, then refreshes the invoice preview.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Printing;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Returns one sentence giving each distinct item's on-hand total in the store, summed over
    /// locations whose warehouse code equals store. For example, two such locations holding 2.5 and
    /// 1 give "3.5". It returns null without a read or stock reader, with no item lines, or on any
    /// stale read or failed lookup.
    /// </summary>
    private async Task<string?> StockWarningAsync(NewSalesInvoice invoice, string store)
    {
        if (CaptureFormRead() is not { } read || stock is not { } reader)
        {
            return null;
        }

        var warnings = new List<string>();
        // Lines without an item id are skipped, and each item is looked up once.
        foreach (var itemId in invoice.Lines.Select(line => line.ItemId).OfType<Guid>().Distinct().ToList())
        {
            var locations = await reader.ListLocationsAsync(invoice.LegalEntityId, itemId);
            // A stale read or failed lookup drops every warning gathered so far, not just this
            // one.
            if (!IsCurrent(read) || !locations.Ok)
            {
                return null;
            }

            var here = locations.Value.Where(location => location.WarehouseCode == store).ToList();
            // Code and unit come from the first location in any warehouse. With no locations at
            // all, the note reads "0 of this item".
            var subject = locations.Value.Count > 0 ? locations.Value[0] : null;
            var code = subject?.ItemCode ?? "this item";
            var uqc = subject?.UqcCode ?? "";
            var total = here.Sum(location => location.OnHand);
            // An empty unit leaves a double space, which Replace collapses, so "0  of X" becomes
            // "0 of X".
            warnings.Add($"{total.ToString("0.###", CultureInfo.CurrentCulture)} {uqc} of {code}".Replace("  ", " ", StringComparison.Ordinal));
        }

        return warnings.Count == 0 ? null : $"Free in {store} now: {string.Join("; ", warnings)}.";
    }

    private async void OpenOrder_Click(object sender, RoutedEventArgs e)
    {
        if (CaptureFormRead() is not { } read)
        {
            return;
        }

        if (form != SalesForm.Invoice || OrderInput.SelectedItem is not SalesOrderChoice choice)
        {
            return;
        }

        // An order choice carrying no order means invoicing without one. Existing free lines are
        // kept. Only an empty list, or one made entirely of order-locked lines, is reset to a
        // single free line.
        if (choice.Order is not { } order)
        {
            AddLineButton.Visibility = Visibility.Visible;
            if (lineDrafts.Count == 0 || lineDrafts.All(line => !line.CanChooseItem))
            {
                lineDrafts.Clear();
                lineDrafts.Add(NewLine(null, true, null, 1800, true));
            }

            await RefreshInvoicePreviewAsync();
            return;
        }

        AddLineButton.Visibility = Visibility.Collapsed;
        var detail = await ShowOrderAsync(order.OrderId);
        // The form or selection may have changed during the await, so the same order must still be
        // selected.
        if (!IsCurrent(read) || form != SalesForm.Invoice
            || (OrderInput.SelectedItem as SalesOrderChoice)?.Order?.OrderId != order.OrderId)
        {
            return;
        }

        if (detail is null)
        {
            FormNote.Text = "This order could not be read. Refresh and try again.";
            return;
        }

        lineDrafts.Clear();
        foreach (var line in detail.Lines)
        {
            // Fully invoiced lines get no draft; the quantity filled in is what remains.
            if (line.InvoicedQuantity >= line.Quantity)
            {
                continue;
            }

            // An item missing from the loaded list gets a choice built from the order line's own
            // fields.
            var item = items.Find(item => item.Id == line.ItemId)
                       ?? new ItemChoice(line.ItemId, line.ItemCode, line.ItemName ?? line.ItemCode, line.UqcCode, "none", null, "");
            var remaining = line.Quantity - line.InvoicedQuantity;
            var draft = NewLine(item, canChooseItem: false, orderLineNo: line.LineNo,
                rateBp: line.TaxRateBp, dispatches: true);
            draft.Quantity = remaining.ToString("0.######", CultureInfo.CurrentCulture);
            // RateMinor is in hundredths, so 12345 becomes "123.45".
            draft.Rate = (line.RateMinor / 100m).ToString("0.##", CultureInfo.CurrentCulture);
            lineDrafts.Add(draft);
            await FillStockAsync(draft, overwriteLot: true,
                $"{SalesWords.Quantity(line.Quantity, line.UqcCode)} ordered  ·  {SalesWords.Quantity(line.InvoicedQuantity, line.UqcCode)} invoiced  ·  {SalesWords.Quantity(remaining, line.UqcCode)} to go");
            // FillStockAsync awaits per line, so staleness is checked after each one.
            if (!IsCurrent(read))
            {
                return;
            }
        }

        if (lineDrafts.Count == 0)
        {
            FormNote.Text = "Everything on this order has been invoiced. Choose another order, or invoice without one.";
        }

        await RefreshInvoicePreviewAsync();
    }

    private async void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentList.SelectedItem is not SalesRow row)
        {
            return;
        }

        var company = entity?.EntityName ?? "Your company";
        // If the list reloads during the awaits below, the result is dropped.
        var generation = loadGeneration;
        ActionNote.Text = "Preparing the print…";
        // Receipts and returns come from the loaded book, and a return also fetches its invoice.
        // Unknown kinds or failed reads yield null.
        var document = row.Data.Kind switch
        {
            "quotation" or "order" => await ShowOrderAsync(row.Data.Id) is { } order
                ? await BusinessPrints.SalesOrderAsync(order, company)
                : null,
            "invoice" => await ShowInvoiceAsync(row.Data.Id) is { } invoice
                ? await BusinessPrints.InvoiceAsync(invoice, company)
                : null,
            "receipt" => book?.Receipts.FirstOrDefault(receipt => receipt.ReceiptId == row.Data.Id) is { } receipt
                ? await BusinessPrints.ReceiptVoucherAsync(receipt, company)
                : null,
            "return" when book?.Returns.FirstOrDefault(item => item.ReturnId == row.Data.Id) is { } salesReturn =>
                await BusinessPrints.SalesReturnAsync(salesReturn,
                    await ShowInvoiceAsync(salesReturn.InvoiceId), company),
            _ => null
        };
        if (generation != loadGeneration)
        {
            return;
        }

        if (document is null)
        {
            ActionNote.Text = $"{row.Number} could not be read to print. Refresh and try again.";
            return;
        }

        ActionNote.Text = string.Empty;
        // The letterhead is offered only with a known company and live letterheads; the entity is
        // captured so the letterhead opened is this one's even if it changes later.
        PrintPreviewWindow.Show(document, entity is { } owner && Letterheads.Live
            ? () => PrintSettingsWindow.Show(owner.LegalEntityId, owner.EntityName)
            : null);
    }
}
