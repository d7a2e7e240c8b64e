using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Printing;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class PurchasesView
{
    /// <summary>
    /// Builds one bill line per unbilled, unreversed receipt line across every checked receipt.
    /// Returns null, not a partial list, if any receipt cannot be read or the form changes while
    /// awaiting, so callers never bill half a selection.
    /// </summary>
    private async Task<List<BillLineInput>?> ReceiptLinesToBillAsync()
    {
        var form = CaptureFormRead();
        if (form is null)
        {
            return null;
        }

        if (TaxInput.SelectedItem is not TaxChoice tax)
        {
            return null;
        }

        var lines = new List<BillLineInput>();
        var heldCount = 0;

        foreach (var check in checks.Where(check => check.Checked))
        {
            var receipt = await CachedReceiptAsync(check.Id);
            // Each await can outlast the form it was started for; a stale capture abandons the
            // whole build.
            if (!IsCurrent(form))
            {
                return null;
            }

            if (receipt is null)
            {
                return null;
            }

            // The order is only fetched when the tax choice splits; with "none" every line takes
            // the chosen rate and no line is counted as held.
            var order = receipt.OrderId is { } orderId && tax.Split != "none"
                ? await CachedOrderAsync(orderId)
                : null;
            if (!IsCurrent(form))
            {
                return null;
            }

            foreach (var line in receipt.Lines.Where(
                         line => line.BilledByBillId is null && line.ReversalMovementId is null
                                                            ))
            {
                // A line with no matching order line, or no order, falls back to the chosen rate
                // and is not held.
                var orderLineTax = order?.Lines.FirstOrDefault(
                        orderLine => orderLine.LineNo == line.OrderLineNo
                                                            )
                    ?.TaxRateBp;
                // Held lines are still added, carrying their order's rate; they are only counted.
                // For example, an order line at 1200 bp against a chosen 1800 bp adds a line at
                // 1200 and raises the count by one.
                if (orderLineTax is { } currentTax && currentTax != tax.RateBp)
                {
                    heldCount++;
                }

                lines.Add(
                    new BillLineInput(
                        receipt.ReceiptId,
                        line.LineNo,
                        null,
                        orderLineTax ?? tax.RateBp
                                      )
                         );
            }
        }

        // Written only after every receipt is read, so an abandoned build leaves the previous
        // count in place.
        billLinesAsOrdered = heldCount;
        return lines;
    }

    /// <summary>
    /// Refills the receive form from the chosen order's outstanding quantities. A choice without an
    /// order means receiving without one, and free lines can be added.
    /// </summary>
    private async void OrderChanged(object sender, SelectionChangedEventArgs e)
    {
        var form = CaptureFormRead();
        if (form is null)
        {
            return;
        }

        if (this.form != PurchaseForm.Receive)
        {
            return;
        }

        if (OrderInput.SelectedItem is not OrderChoice choice)
        {
            return;
        }

        if (choice.Order is null)
        {
            AddLineButton.Visibility = Visibility.Visible;
            // Existing drafts are kept when at least one can still choose an item, so switching to
            // no order does not wipe lines the user typed.
            if (lineDrafts.Count == 0 || lineDrafts.All(line => !line.CanChooseItem))
            {
                lineDrafts.Clear();
                lineDrafts.Add(
                    new LineDraft(items, null, true, null, unordered: true)
                             );
            }

            return;
        }

        AddLineButton.Visibility = Visibility.Collapsed;

        var order = await ReadOrderAsync(choice.Order.OrderId);
        // The selection may have moved on while the order was read; only the order still selected
        // may replace the drafts.
        if (!IsCurrent(form)
            || this.form != PurchaseForm.Receive
            || (OrderInput.SelectedItem as OrderChoice)?.Order?.OrderId
            != choice.Order.OrderId)
        {
            return;
        }

        if (order?.DeliverToWarehouseId is { } deliverTo)
        {
            var store = stores.Find(store => store.Id == deliverTo);
            if (store is not null)
            {
                StoreInput.SelectedItem = store;
            }
        }

        lineDrafts.Clear();
        foreach (var line in order?.Lines ?? [])
        {
            // Fully received lines are skipped; over-received lines, where received exceeds
            // ordered, are skipped too.
            if (line.ReceivedQuantity >= line.Quantity)
            {
                continue;
            }

            // An item missing from the loaded list is shown from the order's own code and name so
            // the line still appears.
            var item =
                items.Find(item => item.Id == line.ItemId)
                ?? new ItemChoice(
                    line.ItemId,
                    line.ItemCode,
                    line.ItemName ?? line.ItemCode,
                    line.UqcCode,
                    "none",
                    null,
                                 "");
            // For example, 10 ordered and 4 received gives a draft of 6, and the hint reads 10
            // ordered, 4 received, 6 to come.
            var remaining = line.Quantity - line.ReceivedQuantity;
            lineDrafts.Add(
                new LineDraft(items, item, false, line.LineNo, true)
                {
                    Quantity = remaining.ToString(
                        "0.######",
                        CultureInfo.CurrentCulture
                                                ),
                    Rate = (line.RateMinor / 100m).ToString(
                        "0.##",
                        CultureInfo.CurrentCulture
                                                           ),
                    Hint =
                        $"{
                            PurchaseWords.Quantity(
                                line.Quantity,
                                line.UqcCode
                                                  )
                        } ordered  ·  {
                            PurchaseWords.Quantity(
                                line.ReceivedQuantity,
                                line.UqcCode
                                                  )
                        } received  ·  {
                            PurchaseWords.Quantity(
                                remaining,
                                line.UqcCode
                                                  )
                        } to come"
                }
                       );
        }

        if (lineDrafts.Count == 0)
        {
            FormNote.Text =
                "Everything on this order has been received. Choose another order, or receive without one.";
        }

        // Not awaited; each draft loads its serial models on its own after the drafts are in
        // place.
        foreach (var draft in lineDrafts)
        {
            LoadSerialModelsAsync(draft);
        }
    }

    private async void PrintSelectedRecord(object sender, RoutedEventArgs e)
    {
        if (DocumentList.SelectedItem is not PurchaseRow row)
        {
            return;
        }

        var entityName = entity?.EntityName ?? "Your company";
        // Taken before any read so a reload during the awaits drops this print instead of
        // previewing a record from an older load.
        var generation = loadGeneration;
        ActionNote.Text = "Preparing the print…";

        // Receipts and orders are read fresh; payments and returns come from the loaded book,
        // matched on the id as text. An unknown kind gives no document.
        PrintedDocument? document = row.Data.Kind switch
        {
            "receipt" =>
                (await ReadReceiptAsync(row.Data.Id))
                    is { } receipt
                    ? await BusinessPrints.GoodsReceiptAsync(
                        receipt,
                        entityName
                                                            )
                    : null,
            "payment" =>
                book?.Payments.FirstOrDefault(
                    payment => payment.Id.ToString() == row.Data.Id
                                             )
                    is { } payment
                    ? await BusinessPrints.PaymentVoucherAsync(
                        payment,
                        entityName
                                                              )
                    : null,
            "return" =>
                book?.Returns.FirstOrDefault(
                    note => note.Id.ToString() == row.Data.Id
                                             )
                    is { } note
                    ? await BusinessPrints.PurchaseReturnAsync(
                        note,
                        entityName
                                                              )
                    : null,
            "order" =>
                (await ReadOrderAsync(row.Data.Id))
                    is { } order
                    ? await BusinessPrints.PurchaseOrderAsync(
                        order,
                        entityName
                                                             )
                    : null,
            _ => null
        };

        if (generation != loadGeneration)
        {
            return;
        }

        if (document is null)
        {
            ActionNote.Text =
                $"{row.Number} could not be read to print. Refresh and try again.";
            return;
        }

        ActionNote.Text = string.Empty;
        // The entity is captured so the save action keeps the one the print was made for.
        var scope = entity;
        PrintPreviewWindow.Show(
            document,
            scope is not null && Letterheads.Live
                ? () =>
                    Letterheads.Save(
                        Letterheads.Pdf,
                        scope.EntityId.ToString(),
                        row.Data.Kind,
                        row.Data.Id
                                    )
                : null
                               );
    }

    private async Task<SupplierBillDetail?> ReadBillAsync(Guid billId)
    {
        if (!live)
        {
            return sample?.BillDetails.GetValueOrDefault(billId);
        }

        var reader = this.reader;
        if (reader is null)
        {
            return null;
        }

        var generation = loadGeneration;
        var bill = await reader.GetBillAsync(billId);
        // A result is dropped when a reload happened or the reader was replaced during the await,
        // so a bill from an older session is never returned.
        return bill.Ok && generation == loadGeneration
            && ReferenceEquals(reader, this.reader)
            ? bill.Value
            : null;
    }
}
