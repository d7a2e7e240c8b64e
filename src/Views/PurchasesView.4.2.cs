/*
 * Prints the purchase document selected in the list and reads one supplier bill's detail.
 * PrintSelectedRecord chooses a source by the row's kind, turns the record into a PrintedDocument
 * through BusinessPrints and opens a preview. ReadBillAsync serves sample data when not live, and
 * otherwise reads through the current reader. Both note loadGeneration before awaiting and drop
 * their result if a reload has changed it in the meantime.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Printing;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Out of the build: PrintSelectedRecord and ReadBillAsync of another version, moved from PurchasesView.LinesFromOrdersAndReceipts.cs (Letterheads.Save, BusinessPrints calls of another shape).</summary>
public partial class PurchasesView
{

    /// <summary>
    /// This async void click handler has no try/catch of its own, so a failing read or print build
    /// surfaces from the handler rather than as a note in ActionNote.
    /// </summary>
    private async void PrintSelectedRecord(object sender, RoutedEventArgs e)
    {
        // With nothing selected, or a selection that is not a PurchaseRow, the handler leaves
        // ActionNote untouched.
        if (DocumentList.SelectedItem is not PurchaseRow row)
        {
            return;
        }

        // Falls back to "Your company" when no entity is loaded, so a print still has a name.
        var entityName = entity?.EntityName ?? "Your company";
        // Snapshot taken before any await and compared again after the switch.
        var generation = loadGeneration;
        ActionNote.Text = "Preparing the print…";

        // Receipts and orders are read afresh. Payments and returns are looked up in the in-memory
        // book by matching Id.ToString() to the row's Id. Any other kind, a null book or a missing
        // record yields null.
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

        // A reload during the awaits means the row and book may no longer belong together, so the
        // handler stops without previewing.
        if (generation != loadGeneration)
        {
            return;
        }

        // A null document covers an unknown kind, a record that was not found and a read that
        // returned nothing.
        if (document is null)
        {
            ActionNote.Text =
                $"{row.Number} could not be read to print. Refresh and try again.";
            return;
        }

        ActionNote.Text = string.Empty;
        // The entity is captured now, so the letterhead callback saves against the entity that was
        // current when printing began, not the one loaded when the preview later calls it.
        var scope = entity;
        // A save callback is passed only when an entity exists and Letterheads.Live is set.
        // Otherwise the preview receives null.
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

    /// <summary>
    /// Returns null when the bill is absent, when no reader is set, when the read fails, or when
    /// the result is stale.
    /// </summary>
    private async Task<SupplierBillDetail?> ReadBillAsync(Guid billId)
    {
        // When not live, the bill comes from sample.BillDetails. The result is null if there is no
        // sample or the id is not in it.
        if (!live)
        {
            return sample?.BillDetails.GetValueOrDefault(billId);
        }

        // A local copy, so the same instance is used for the call and compared against the field
        // afterwards.
        var reader = this.reader;
        if (reader is null)
        {
            return null;
        }

        var generation = loadGeneration;
        var bill = await reader.GetBillAsync(billId);
        // Three checks must all hold: bill.Ok, an unchanged generation, and the same reader
        // instance. For example, if the reader field is replaced while GetBillAsync awaits, the
        // method returns null even though the read succeeded.
        return bill.Ok && generation == loadGeneration
            && ReferenceEquals(reader, this.reader)
            ? bill.Value
            : null;
    }
}
