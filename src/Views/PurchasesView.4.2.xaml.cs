/*
 * Fills the detail pane for an order, receipt or bill chosen in the purchases list, and reads each
 * document from the workstation link. Each render draws a placeholder header and a "Reading…"
 * note, then awaits the read. If detailGeneration has moved on by then, the render returns
 * untouched; otherwise it clears DetailHost and redraws the header with the document's facts.
 * RenderOrder then awaits a second, tax-checked load of lines through ActionRunner, lists the
 * receipts and bills linked to the order, and, when remembered is set, offers receiving actions.
 * The detail field holds the order while an order is shown, and the receipt and bill renders reset
 * it to null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Domain.SalesReturn;
using Dalvodor.Windows.ClientGate.Services.File;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Out of the build: RenderOrder, RenderReceipt, RenderBill and the Read*Async of another version, moved from PurchasesView.DetailPane.cs (order.Info, ActionRunner, link.UseAsync: members this version lacks).</summary>
public partial class PurchasesView
{
        /// <summary>
        /// generation must equal detailGeneration for this call to keep drawing. After every await,
        /// a mismatch means another render owns DetailHost, so the method returns without touching
        /// it.
        /// </summary>
        private async void RenderOrder(PurchaseRow row, int generation)
        {
            // The header is drawn before the read, so the pane shows the row's state at once. It
            // is cleared and drawn again once the read finishes.
            PaneFacts.Heading(this, DetailHost, "Document");
            PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
            // The arrow carries the meaning; the colour is only ever the second signal.
            if (row.Trend != KpiTrend.Neutral)
            {
                // KpiTrend.Up gives "Trend ↑" and any other non-neutral trend gives "Trend ↓".
                PaneFacts.Fact(this, DetailHost,
                    row.Trend == KpiTrend.Up ? "Trend \u2191" : "Trend \u2193", row.TrendLabel, false);
            }

            PaneFacts.Note(this, DetailHost, "Reading this order…");
            PurchaseOrderDetail? order;
            try
            {
                // Only HttpRequestException and InvalidOperationException are caught here.
                // Anything else escapes this async void method.
                order = await ReadOrderAsync(row.Id);
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidOperationException)
            {
                // The stale check comes before Clear, so a late failure cannot wipe a newer pane.
                if (generation != detailGeneration)
                {
                    return;
                }

                // The error text replaces the whole pane, placeholder header included.
                DetailHost.Children.Clear();
                PaneFacts.Note(this, DetailHost, $"Could not read this order. {ex.Message}");
                return;
            }

            if (generation != detailGeneration)
            {
                return;
            }

            DetailHost.Children.Clear();
            // Stores the order, which may be null, before the null check below.
            detail = order;
            PaneFacts.Heading(this, DetailHost, "Document");
            PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
            if (row.Trend != KpiTrend.Neutral)
            {
                PaneFacts.Fact(this, DetailHost,
                    row.Trend == KpiTrend.Up ? "Trend \u2191" : "Trend \u2193", row.TrendLabel, false);
            }

            // A null result from GetAsync is treated as the order no longer existing.
            if (order is null)
            {
                Note("The workstation no longer has this order; choose another.");
                return;
            }

            var info = order.Info;
            // The supplier comes from the cached book. When it is missing, the name falls back
            // through PurchaseWords.Name and the code shows "—".
            var supplier = book?.Suppliers.FirstOrDefault(party => party.SupplierId == info.SupplierId);

            PaneFacts.Heading(this, DetailHost, "Supplier");
            PaneFacts.Fact(this, DetailHost, "Name", PurchaseWords.Name(supplier?.Name), false);
            PaneFacts.Fact(this, DetailHost, "Code", supplier?.Code ?? "—", false);
            // The GSTIN fact is shown only for a non-empty number.
            if (supplier?.GstNumber is { Length: > 0 } gst)
            {
                PaneFacts.Fact(this, DetailHost, "GSTIN", gst, true);
            }

            PaneFacts.Heading(this, DetailHost, "Order");
            // Formatted with the current culture, so month names follow the user's locale.
            PaneFacts.Fact(this, DetailHost, "Date", info.OrderedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
            // The supplier's own promise, and whether the books called it honoured or broken.
            if (info.PromisedOn is { } promised)
            {
                // PurchaseWords.OnTime receives both the order state and the promised date.
                PaneFacts.Fact(this, DetailHost, "Promised", PurchaseWords.OnTime(info.State, promised), false);
            }

            // BilledMinor is nullable, and the pill appears only for a positive amount. Its tone
            // follows the shortfall: for example, billed 50000 of 80000 minor units with a
            // positive ShortfallMinor gives a Warning pill, and a Critical "Short" pill follows.
            if (info.BilledMinor is > 0)
            {
                PaneFacts.PillFact(this, DetailHost, "Billed",
                    $"{PurchaseWords.Rupees(info.BilledMinor.Value)} of {PurchaseWords.Rupees(info.OrderedMinor)}",
                    info.ShortfallMinor is > 0 ? TileTone.Warning : TileTone.Good);
            }

            if (info.ShortfallMinor is > 0)
            {
                PaneFacts.PillFact(this, DetailHost, "Short",
                    PurchaseWords.Rupees(info.ShortfallMinor.Value), TileTone.Critical);
            }

            // The tone of the paid pill is also keyed on ShortfallMinor, not on paid against
            // ordered.
            if (info.PaidMinor is > 0)
            {
                PaneFacts.PillFact(this, DetailHost, "Paid",
                    $"{PurchaseWords.Rupees(info.PaidMinor.Value)} of {PurchaseWords.Rupees(info.OrderedMinor)}",
                    info.ShortfallMinor is > 0 ? TileTone.Warning : TileTone.Good);
            }

            if (info.Notes is { Length: > 0 } notes)
            {
                PaneFacts.Fact(this, DetailHost, "Notes", notes, false);
            }

            // An 18-unit transparent spacer separates the facts from the action button.
            DetailHost.Children.Add(new Border
            {
                Height = 18,
                Background = Brushes.Transparent
            });
            // The print button is added before the lines load, so printing is available while the
            // second read is still pending.
            Button printButton = ChartPrimitives.Action(this, "Print order",
                "Fires the OPQ for this order — applies queue policy and overflow",
                () => TryRunAsync(() => PrintPurchaseOrderAsync(order)));
            printButton.HorizontalAlignment = HorizontalAlignment.Left;
            DetailHost.Children.Add(printButton);

            BillLineResult read;
            try
            {
                // This second await catches every exception type, unlike the order read above.
                read = await ActionRunner.LoadLinesAsync("purchase order", info.PurchaseOrderId, ShareSign.Inward);
            }
            catch (Exception ex)
            {
                // Same stale check as before, since the selection may have changed during the line
                // load.
                if (generation != detailGeneration)
                {
                    return;
                }

                // Clearing here also removes the facts and print button already drawn.
                DetailHost.Children.Clear();
                PaneFacts.Note(this, DetailHost, $"Could not read this order's lines. {ex.Message}");
                return;
            }

            if (generation != detailGeneration)
            {
                return;
            }

            // Failed replaces the pane with its reason. A Read whose Invoice is non-null and has
            // at least one line appends totals and lines. Any other outcome, such as an empty
            // invoice, adds nothing and keeps the facts.
            switch (read)
            {
                case BillLineResult.Failed failure:
                    DetailHost.Children.Clear();
                    PaneFacts.Note(this, DetailHost,
                        $"This order added together does not present tax honestly and was not shown as a number: {failure.Reason}");
                    break;
                case BillLineResult.Read { Bill.Invoice: { Lines.Count: > 0 } } accepted:
                {
                    // The pattern has already matched a non-null Invoice, which the null-forgiving
                    // operator relies on.
                    var invoice = accepted.Bill.Invoice!;
                    DetailHost.Children.Add(new Border
                    {
                        Height = 18,
                        Background = Brushes.Transparent,
                    });
                    var headline = new TextBlock
                    {
                        Text =
                            $"Taxable {PurchaseWords.Rupees(invoice.TaxableMinor)}   "
                            + $"GST {PurchaseWords.Rupees(invoice.TaxMinor)}   "
                            + $"Total {PurchaseWords.Rupees(invoice.GrandTotalMinor)}",
                        FontWeight = FontWeights.SemiBold,
                        Foreground = ChartPrimitives.Token(this, "Ink"),
                    };
                    // Truncated means only part of the lines were cached. For example, 50 cached
                    // lines append a muted "(first 50 lines cached)" to the headline.
                    if (invoice.Truncated)
                    {
                        headline.Inlines.Add(new Run($"   (first {invoice.Lines.Count} lines cached)")
                        {
                            Foreground = ChartPrimitives.Token(this, "Muted")
                        });
                    }

                    DetailHost.Children.Add(headline);
                    // EnvelopeCreated is shown with the time of day as well as the date.
                    DetailHost.Children.Add(ChartPrimitives.Text(this,
                        $"Ordered {accepted.EnvelopeCreated:dd MMM yyyy h:mm tt}",
                        "CardNote"));
                    // A line's Note takes precedence, and OrderLineTerms(line) fills in only when
                    // Note is null.
                    Lines(invoice.Lines.Select(line => new PaneLine(
                        PurchaseActions.BillLineLabel(line), line.Quantity,
                        PurchaseWords.Rupees(line.TaxableMinor),
                        line.Note ?? OrderLineTerms(line),
                        TileTone.Neutral)));
                    break;
                }
            }

            // The receipts heading and the bills heading each appear only when that list is
            // non-empty. Each link carries its kind string and Id.
            if (order.Receipts.Count > 0)
            {
                PaneFacts.Heading(this, DetailHost, "Receipts");
                foreach (GoodsReceipt receipt in order.Receipts)
                {
                    Link("receipt", receipt.Id, PurchaseWords.Document(receipt.Number));
                }
            }

            if (order.Bills.Count > 0)
            {
                PaneFacts.Heading(this, DetailHost, "Bills");
                foreach (SupplierBill bill in order.Bills)
                {
                    Link("bill", bill.Id,
                        $"{PurchaseWords.Document(bill.SupplierBillNumber)}  ·  {PurchaseWords.Rupees(bill.GrandTotalMinor)}");
                }
            }

            // True as soon as any single line requires perishable handling.
            bool perishable = order.Lines.Any(line => line.PerishableRequired);
            // The receiving section needs remembered together with either supplierInstalled or a
            // perishable line. With neither, nothing is added.
            if (remembered && (supplierInstalled || perishable))
            {
                DetailHost.Children.Add(new Border
                {
                    Height = 12,
                    Background = Brushes.Transparent
                });
                DetailHost.Children.Add(ChartPrimitives.Text(this, "Receiving from the shop", "ChartTitle"));
                if (supplierInstalled)
                {
                    var ask = ChartPrimitives.Text(this, "Give the parcel its own code: the gateway raises only what nothing already trusts, and aims only at its device.");
                    ask.TextWrapping = TextWrapping.Wrap;
                    ask.Margin = new Thickness(0, 0, 0, 4);
                    DetailHost.Children.Add(ask);
                    // Unlike the other actions, this callback starts its chain through Task.Run,
                    // so VerifyThenAsync and what it runs begin on a thread-pool thread rather
                    // than the UI thread.
                    DetailHost.Children.Add(ChartPrimitives.Action(this, "Verify the parcels from the shop",
                        "Routes a supplier-scoped read of this order to the shop's registered device",
                        () => Task.Run(() => VerifyThenAsync(() => TryRunAsync(() => ReceiveFromSupplierAsync(order))))));
                    var server = ChartPrimitives.Text(this, "Or tag it yourself: the cell claims a week of keys for triage.");
                    server.TextWrapping = TextWrapping.Wrap;
                    server.Margin = new Thickness(0, 0, 0, 4);
                    DetailHost.Children.Add(server);
                    // With supplierInstalled, both the shop route and the local claim are offered.
                    // Otherwise only the single tag-and-print action appears.
                    DetailHost.Children.Add(ChartPrimitives.Action(this, "Claim codes for this order in the cell",
                        "No shop codes need to be seen first — triage must be able to tag them",
                        () => TryRunAsync(() => ReceiveOrderLocallyAsync(order))));
                }
                else
                {
                    DetailHost.Children.Add(ChartPrimitives.Action(this, "Tag and print 1D codes",
                        "Mints payloads and prints 1D codes",
                        () => TryRunAsync(() => ReceiveOrderLocallyAsync(order))));
                }

                // The 2D action is added on top of the others whenever a line is perishable,
                // passing TagPrintMode.Quadri.
                if (perishable)
                {
                    DetailHost.Children.Add(ChartPrimitives.Action(this, "Print 2D codes",
                        "Prints 2D codes",
                        () => TryRunAsync(() => ReceiveOrderLocallyAsync(order, TagPrintMode.Quadri))));
                }
            }
        }


        /// <summary>A goods receipt, read back from the cell: every parcel with its own code so the
        /// clerk can reconcile the shelf without opening the source order.</summary>
        private async void RenderReceipt(PurchaseRow row, int generation)
        {
            // The placeholder header is drawn before the read, as in the order pane.
            PaneFacts.Heading(this, DetailHost, "Document");
            PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
            // The arrow carries the meaning; the colour is only ever the second signal.
            if (row.Trend != KpiTrend.Neutral)
            {
                PaneFacts.Fact(this, DetailHost,
                    row.Trend == KpiTrend.Up ? "Trend \u2191" : "Trend \u2193", row.TrendLabel, false);
            }

            PaneFacts.Note(this, DetailHost, "Reading this receipt…");
            GoodsReceiptDetail? receipt;
            try
            {
                // Here every exception type is caught, not just HTTP and invalid-operation
                // failures.
                receipt = await ReadReceiptAsync(row.Id);
            }
            catch (Exception ex)
            {
                if (generation != detailGeneration)
                {
                    return;
                }

                DetailHost.Children.Clear();
                PaneFacts.Note(this, DetailHost, $"Could not read this receipt. {ex.Message}");
                return;
            }

            if (generation != detailGeneration)
            {
                return;
            }

            DetailHost.Children.Clear();
            // Resetting detail means the order left by an earlier order pane is no longer held
            // while a receipt is shown.
            detail = null;
            PaneFacts.Heading(this, DetailHost, "Document");
            PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
            // The arrow carries the meaning; the colour is only ever the second signal.
            if (row.Trend != KpiTrend.Neutral)
            {
                PaneFacts.Fact(this, DetailHost,
                    row.Trend == KpiTrend.Up ? "Trend \u2191" : "Trend \u2193", row.TrendLabel, false);
            }

            // A null read means the receipt is gone, and only the header and this note remain.
            if (receipt is null)
            {
                Note("The workstation no longer has this receipt; choose another.");
                return;
            }

            var info = receipt.Info;
            var supplier = book?.Suppliers.FirstOrDefault(
                party => party.SupplierId == info.SupplierId);

            PaneFacts.Heading(this, DetailHost, "Receipt");
            PaneFacts.Fact(this, DetailHost, "Date", info.ReceivedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
            PaneFacts.Fact(this, DetailHost, "Against", PurchaseWords.Document(info.PurchaseOrderNumber), false);
            PaneFacts.Fact(this, DetailHost, "Supplier", PurchaseWords.Name(supplier?.Name), false);
            // The invoice fact is shown only for a non-empty number. A null InvoiceDate leaves
            // nothing after "dated ".
            if (info.InvoiceNumber is { Length: > 0 } invoice)
            {
                PaneFacts.Fact(this, DetailHost, "Supplier's invoice",
                    $"{invoice}, dated {info.InvoiceDate?.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)}", false);
            }

            if (info.Notes is { Length: > 0 } notes)
            {
                PaneFacts.Fact(this, DetailHost, "Notes", notes, false);
            }

            PaneFacts.Heading(this, DetailHost, "Parcels");
            foreach (GoodsReceiptLine line in receipt.Lines)
            {
                // Disposed or ReceivedDamaged parcels get a Warning tone, and all other statuses
                // get Neutral.
                var tone = line.Status == StockStatus.Disposed
                    || line.Status == StockStatus.ReceivedDamaged
                    ? TileTone.Warning
                    : TileTone.Neutral;
                // Meta is built as quantity with unit code, then status, then cost value. A
                // re-wrap label and notes are appended when present, e.g. "… · re-wrapped from “X”
                // — note".
                var meta = $"{PurchaseWords.Quantity(line.Quantity, line.UqcCode)} · {PurchaseWords.StockStatus(line.Status)} · valued {PurchaseWords.Rupees(line.CostValueMinor)}";
                if (line.RewrapLabel is { } label)
                {
                    meta += $" · re-wrapped from “{label}”";
                }

                if (line.Notes is { Length: > 0 } lineNote)
                {
                    meta += $" — {lineNote}";
                }

                // The item name goes through PurchaseWords.Item, and ItemCode is passed alongside
                // the meta.
                DetailHost.Children.Add(PaneFacts.Line(this,
                    PurchaseWords.Item(line.ItemName),
                    meta, line.ItemCode, tone));
            }

            DetailHost.Children.Add(new Border
            {
                Height = 18,
                Background = Brushes.Transparent
            });
            // The print button sits after the parcels, and no second line load follows it.
            Button printButton = ChartPrimitives.Action(this, "Print receipt",
                "Fires the OPQ for this receipt — applies queue policy and overflow",
                () => TryRunAsync(() => PrintPurchaseReceiptAsync(receipt)));
            printButton.HorizontalAlignment = HorizontalAlignment.Left;
            DetailHost.Children.Add(printButton);
        }

        /// <summary>A supplier bill, built from the same document the cell posted: the invoice's
        /// headline and its lines.</summary>
        private async void RenderBill(PurchaseRow row, int generation)
        {
            // Placeholder header, replaced after the read as in the other panes.
            PaneFacts.Heading(this, DetailHost, "Document");
            PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
            // The arrow carries the meaning; the colour is only ever the second signal.
            if (row.Trend != KpiTrend.Neutral)
            {
                PaneFacts.Fact(this, DetailHost,
                    row.Trend == KpiTrend.Up ? "Trend \u2191" : "Trend \u2193", row.TrendLabel, false);
            }

            PaneFacts.Note(this, DetailHost, "Reading this bill…");
            SupplierBillDetail? bill;
            try
            {
                // Only HttpRequestException and InvalidOperationException are caught here. Other
                // failures escape the async void method.
                bill = await ReadBillAsync(row.Id);
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidOperationException)
            {
                if (generation != detailGeneration)
                {
                    return;
                }

                DetailHost.Children.Clear();
                PaneFacts.Note(this, DetailHost, $"Could not read this bill. {ex.Message}");
                return;
            }

            if (generation != detailGeneration)
            {
                return;
            }

            DetailHost.Children.Clear();
            // Cleared so that no previous order stays in detail while a bill is shown.
            detail = null;
            PaneFacts.Heading(this, DetailHost, "Document");
            PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
            // The arrow carries the meaning; the colour is only ever the second signal.
            if (row.Trend != KpiTrend.Neutral)
            {
                PaneFacts.Fact(this, DetailHost,
                    row.Trend == KpiTrend.Up ? "Trend \u2191" : "Trend \u2193", row.TrendLabel, false);
            }

            // A null bill leaves only the header and this note.
            if (bill is null)
            {
                Note("The workstation no longer has this bill; choose another.");
                return;
            }

            var info = bill.Info;
            var supplier = book?.Suppliers.FirstOrDefault(
                party => party.SupplierId == info.SupplierId);

            PaneFacts.Heading(this, DetailHost, "Bill");
            // The supplier's bill number is shown as stored, without PurchaseWords.Document.
            PaneFacts.Fact(this, DetailHost, "Number", info.SupplierBillNumber, false);
            PaneFacts.Fact(this, DetailHost, "Date", info.BillDate.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
            PaneFacts.Fact(this, DetailHost, "Supplier", PurchaseWords.Name(supplier?.Name), false);
            // The three totals come from the bill header, not from summing the lines below.
            PaneFacts.Fact(this, DetailHost, "Taxable value", PurchaseWords.Rupees(info.TaxableMinor), false);
            PaneFacts.Fact(this, DetailHost, "GST", PurchaseWords.Rupees(info.TaxMinor), false);
            PaneFacts.Fact(this, DetailHost, "Total", PurchaseWords.Rupees(info.GrandTotalMinor), false);
            if (info.Notes is { Length: > 0 } notes)
            {
                PaneFacts.Fact(this, DetailHost, "Notes", notes, false);
            }

            PaneFacts.Heading(this, DetailHost, "Lines");
            // The note divides UnitCostMinor by 100 and shows it with N2 in the current culture.
            // For example, 12550 becomes "₹125.50".
            Lines(bill.Lines.Select(line => new PaneLine(
                PurchaseActions.BillLineLabel(line), line.Quantity,
                PurchaseWords.Rupees(line.TaxableMinor),
                $"{PurchaseWords.Quantity(line.Quantity, line.UqcCode)} × ₹{line.UnitCostMinor / 100m:N2}", TileTone.Neutral)));
        }


        /// <summary>Reads one order — header, supplier, lines, and the documents downstream of it.
        /// Null when the workstation no longer has it.</summary>
        private async Task<PurchaseOrderDetail?> ReadOrderAsync(Guid orderId)
        {
            // Opens a gate from link for this call only, and the using declaration disposes it
            // once the read completes. The Guid is written in hyphenated "D" form inside the path.
            using var gate = await link.UseAsync(id);
            return await gate.GetAsync<PurchaseOrderDetail?>(
                $"purchase/orders/{orderId:D}");
        }

        /// <summary>Reads one receipt, with its parcels. Null when the workstation no longer has
        /// it.</summary>
        private async Task<GoodsReceiptDetail?> ReadReceiptAsync(Guid receiptId)
        {
            // Same pattern as the order read, against the receipts path.
            using var gate = await link.UseAsync(id);
            return await gate.GetAsync<GoodsReceiptDetail?>(
                $"purchase/receipts/{receiptId:D}");
        }

        /// <summary>Reads one bill, with its lines. Null when the workstation no longer has it.</summary>
        private async Task<SupplierBillDetail?> ReadBillAsync(Guid billId)
        {
            // Same pattern again, against the bills path. A null from GetAsync is passed back to
            // the caller unchanged.
            using var gate = await link.UseAsync(id);
            return await gate.GetAsync<SupplierBillDetail?>(
                $"purchase/bills/{billId:D}");
        }
}
