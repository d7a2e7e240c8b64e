/*
 * Builds bill lines from the checked receipts, and fills the receive form's line drafts with
 * whatever is still outstanding on the order picked for receiving. Both async paths capture the
 * form read first and call IsCurrent after every await, so a result is dropped if the form moved
 * on in the meantime. Receipts and orders for billing come from CachedReceiptAsync and
 * CachedOrderAsync, while the order handler calls ReadOrderAsync.
 */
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
    /// Returns null, not an empty list, when the form read, the tax choice or any checked receipt
    /// is unavailable. An empty list means the checked receipts had no unbilled lines.
    /// </summary>
    private async Task<List<BillLineInput>?> ReceiptLinesToBillAsync()
    {
        var read = CaptureFormRead();
        if (read is null)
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
            // The checked set or the form may have changed while the receipt was awaited, so the
            // whole result is discarded rather than mixing old and new state.
            if (!IsCurrent(read))
            {
                return null;
            }

            if (receipt is null)
            {
                return null;
            }

            // The order is fetched only when the receipt names one and the tax split is not
            // "none"; otherwise every line takes the chosen tax rate.
            var order = receipt.OrderId is { } orderId && tax.Split != "none"
                ? await CachedOrderAsync(orderId)
                : null;
            if (!IsCurrent(read))
            {
                return null;
            }

            // Lines already billed or reversed are left out so they cannot be billed twice.
            foreach (var line in receipt.Lines.Where(
                         line => line.BilledByBillId is null && line.ReversalMovementId is null
                                                            ))
            {
                var orderLineTax = order?.Lines.FirstOrDefault(
                        orderLine => orderLine.LineNo == line.OrderLineNo
                                                            )
                    ?.TaxRateBp;
                // For example, with a chosen rate of 1800 bp and an order line at 1200 bp, the
                // line keeps 1200 and is counted; lines whose order rate matches, or that have no
                // order rate, are not counted.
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

        // This is set only when the method finishes, so early null returns leave the previous
        // count in place.
        billLinesAsOrdered = heldCount;
        return lines;
    }

    private async void OrderChanged(object sender, SelectionChangedEventArgs e)
    {
        var read = CaptureFormRead();
        if (read is null)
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

        // With no order, lines are entered freely. A single blank draft is seeded only when no
        // existing draft allows choosing an item, so free lines already typed are kept.
        if (choice.Order is null)
        {
            AddLineButton.Visibility = Visibility.Visible;
            if (lineDrafts.Count == 0 || lineDrafts.All(line => !line.CanChooseItem))
            {
                lineDrafts.Clear();
                lineDrafts.Add(
                    new LineDraft(items, null, true, null, tracked: true)
                             );
            }

            return;
        }

        AddLineButton.Visibility = Visibility.Collapsed;

        var order = await ReadOrderAsync(choice.Order.OrderId);
        // Besides the form read, the same order must still be selected, or a slow read for an
        // earlier pick would overwrite the current one.
        if (!IsCurrent(read)
            || this.form != PurchaseForm.Receive
            || (OrderInput.SelectedItem as OrderChoice)?.Order?.OrderId
            != choice.Order.OrderId)
        {
            return;
        }

        if (order is null)
        {
            FormNote.Text = "This order could not be read. Refresh and try again.";
            return;
        }

        if (order.DeliverToWarehouseId is { } deliverTo)
        {
            var store = stores.Find(store => store.Id == deliverTo);
            if (store is not null)
            {
                StoreInput.SelectedItem = store;
            }
        }

        lineDrafts.Clear();
        foreach (var line in order.Lines)
        {
            // Fully received lines get no draft.
            if (line.ReceivedQuantity >= line.Quantity)
            {
                continue;
            }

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
            // For example, ordered 10 and received 3.5 gives a quantity of "6.5", and a RateMinor
            // of 12550 shows as "125.5".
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

        foreach (var draft in lineDrafts)
        {
            // The calls are not awaited, so each draft starts loading without holding up this
            // handler.
            LoadSerialModelsAsync(draft);
        }
    }
}
