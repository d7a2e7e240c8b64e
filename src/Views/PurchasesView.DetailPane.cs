/*
 * Builds the detail pane for the purchase document selected in DocumentList and handles the list's
 * row actions. RenderDetail clears the pane and the shared detail field, raises detailGeneration,
 * adds the summary card, then hands off by the row's Kind to the order, receipt, bill, payment or
 * return renderer; only the order, receipt and bill paths receive the generation number.
 * RenderPayment fills detail, reads the book's payments and bills, and adds links through Link.
 * The print handler reads detail, while the copy handler reads the list selection. ShowWriteResult
 * reports a write's outcome at the top of the same scroller.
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

namespace Dalvodor.Windows.ClientGate.Views
{
    public partial class PurchasesView : System.Windows.Controls.UserControl
    {
        private void OnRowRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click selects first, the way the Inventory list and every file manager do.
            if (ItemsControl.ContainerFromElement(DocumentList, (DependencyObject)e.OriginalSource)
                is ListBoxItem item)
            {
                item.IsSelected = true;
                // Focus follows selection so keyboard and context-menu commands act on the row
                // just right-clicked.
                item.Focus();
            }
        }

        private async void OnPrintClicked(object sender, RoutedEventArgs e)
        {
            // detail holds an order only when RenderDetail last showed one, so print silently does
            // nothing for receipts, bills, payments, returns or an empty pane.
            if (detail is not PurchaseOrderDetail order)
            {
                return;
            }

            await PrintPurchaseOrderAsync(order);
        }

        private void OnCopyNumberClicked(object sender, RoutedEventArgs e)
        {
            // Reads the list selection rather than detail, so copying works for every kind of
            // document, including those whose renderer leaves detail null.
            if (DocumentList.SelectedItem is not PurchaseRow row)
            {
                return;
            }

            // Clipboard.SetText throws ExternalException when another process holds the clipboard;
            // catching it turns that into a retry note instead of an unhandled error.
            try
            {
                Clipboard.SetText(row.Number);
                ActionNote.Text =
                    $"{row.Number} copied to the clipboard.";
            }
            catch (ExternalException)
            {
                ActionNote.Text = "The clipboard is busy; try again.";
            }
        }

        /// <summary>Shows the outcome of a write — accepted or refused — where the clerk can
        /// never miss it, above the detail and scrolled into view. <paramref name="code"/> is the
        /// cell's code when there was one, shown as the tooltip.</summary>
        private void ShowWriteResult(string message, bool refused, string? code = null)
        {
            DetailScroller.ScrollToTop();
            WriteResult.Visibility = Visibility.Visible;
            WriteResult.Background = ChartPrimitives.Token(this, refused ? "WarnSoft" : "OkSoft");
            WriteResultText.Text = message;
            WriteResultText.Foreground = ChartPrimitives.Token(this, refused ? "Warn" : "Ok");
            // Passing no code clears any tooltip left from an earlier result.
            WriteResult.ToolTip = code is null ? null : $"The cell's code: {code}";
        }

        private void RenderDetail()
        {
            // Clearing before the selection test means a deselected list never keeps the previous
            // document's controls.
            DetailHost.Children.Clear();
            // detail is reset here and set again only by a renderer that finds its document, so a
            // failed lookup leaves it null.
            detail = null;
            // The generation is raised on every call, including the no-selection path, so any
            // number handed out earlier is no longer the current one.
            var generation = ++detailGeneration;
            if (DocumentList.SelectedItem is not PurchaseRow row)
            {
                // With no selection, an empty live list shows "Reading the cell…" while loading
                // and the first-delivery hint otherwise; a non-empty or non-live list asks for a
                // selection.
                PaneFacts.Note(this, DetailHost,
                    live && rows.Count == 0 ? (loading ? "Reading the cell…" : "Nothing bought yet. Receive the first delivery to begin.") : "Select a document to see its facts, its lines and what followed it.");
                return;
            }

            DetailHost.Children.Add(new ContentControl
            {
                Content = row,
                ContentTemplate = (DataTemplate)FindResource("DocumentSummary"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                IsTabStop = false,
            });

            switch (row.Kind)
            {
                case "order":
                    ShowOrder(row, generation);
                    break;
                case "receipt":
                    ShowReceipt(row, generation);
                    break;
                case "bill":
                    RenderDetailAsync(row, generation);
                    break;
                case "payment":
                    RenderPayment(row);
                    break;
                // Any Kind other than the four named strings is rendered as a return.
                default:
                    RenderReturn(row);
                    break;
            }
        }

        /// <summary>The terms of one order line: the quantity and rate, the discount, the tax
        /// and the HSN.</summary>
        internal static string OrderLineTerms(PurchaseOrderLine line)
        {
            // Amounts are in minor units and the list rate wins when present: a ListRateMinor of
            // 12550 shows as ₹125.50.
            decimal rate = (line.ListRateMinor ?? line.RateMinor)
                / 100m;
            var terms = $"{PurchaseWords.Quantity(line.Quantity, line.UqcCode)} × ₹{rate:N2}";
            // Basis points divide by 100 and "0.##" drops trailing zeros, so 250 shows as "less
            // 2.5%"; zero or negative discounts are left out.
            if (line.DiscountBp > 0)
            {
                terms +=
                    $" less {line.DiscountBp / 100m:0.##}%";
            }

            // A missing rate omits GST, but a rate of 0 still prints "GST 0%".
            if (line.TaxRateBp is { } tax)
            {
                terms +=
                    $"  ·  GST {tax / 100m:0.##}%";
            }

            if (line.HsnCode is { Length: > 0 } hsn)
            {
                terms += $"  ·  HSN {hsn}";
            }

            return terms;
        }

        private void RenderPayment(PurchaseRow row)
        {
            SupplierPayment? payment = book?.Payments.FirstOrDefault(p => p.PaymentId == row.Id);
            // A payment absent from the book, or a null book, leaves only the summary card and
            // detail null.
            if (payment is null)
            {
                return;
            }

            detail = payment;
            PaneFacts.Heading(this, DetailHost, "Payment");
            PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
            PaneFacts.Fact(this, DetailHost, "Paid on", payment.PaidOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
            PaneFacts.Fact(this, DetailHost, "From", payment.FromAccountCode, false);
            PaneFacts.Fact(this, DetailHost, "Amount", PurchaseWords.Rupees(payment.AmountMinor), false);
            PaneFacts.Fact(this, DetailHost, "Set against bills", PurchaseWords.Rupees(payment.AllocatedMinor), false);
            // The unallocated remainder is shown as on account: 10000 paid with 7500 allocated
            // shows the value of 2500.
            if (payment.AmountMinor > payment.AllocatedMinor)
            {
                PaneFacts.PillFact(this, DetailHost, "On account",
                    PurchaseWords.Rupees(payment.AmountMinor - payment.AllocatedMinor),
                    TileTone.Warning);
            }

            if (payment.Reference is { Length: > 0 } reference)
            {
                PaneFacts.Fact(this, DetailHost, "Reference", reference, true);
            }

            if (payment.Notes is { Length: > 0 } notes)
            {
                PaneFacts.Fact(this, DetailHost, "Notes", notes, false);
            }

            PaneFacts.Heading(this, DetailHost, "Chain");
            // Lists every bill of the payment's supplier with anything paid on it; a null book
            // gives an empty list and the note below.
            List<SupplierBillSummary> bills = (book?.Bills ?? Array.Empty<SupplierBillSummary>()).Where(
                bill => bill.SupplierId == payment.SupplierId && bill.PaidMinor > 0).ToList();
            if (bills.Count == 0)
            {
                PaneFacts.Note(this, DetailHost, "Not set against any bill.");
            }

            foreach (SupplierBillSummary bill in bills)
            {
                // The still-owing suffix appears only when OutstandingMinor is positive.
                Link("bill", bill.BillId,
                    $"Bill {bill.Number}  ·  {PurchaseWords.Rupees(bill.TotalMinor)}"
                    + (bill.OutstandingMinor > 0 ? $"  ·  {PurchaseWords.Rupees(bill.OutstandingMinor)} still owing" : string.Empty));
            }
        }

        /// <summary>Writes lines with wrapped text: the Inventory detail uses the shared fact rows,
        /// which truncate, and a bill line's description is free text the clerk reads in full.</summary>
        private void Lines(IEnumerable<PaneLine> lines)
        {
            // The lines are copied to a list once, so a lazy sequence is enumerated a single time
            // when the pane is built.
            DetailHost.Children.Add(new ItemsControl
            {
                ItemsSource = lines.ToList(),
                ItemTemplate = (DataTemplate)FindResource("PaneLineTemplate"),
                IsTabStop = false,
            });
        }

        /// <summary>A cross-reference to whatever the row was built against, followed from either
        /// side: the chain an order, a receipt and a bill form is worthless one way round.</summary>
        private void Link(string kind, Guid id, string text)
        {
            var label = ChartPrimitives.Text(this, text, "CardNote");
            label.TextWrapping = TextWrapping.Wrap;
            // A resource reference, not a fixed brush, keeps the link colour following theme
            // changes.
            label.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            // The lambda captures kind and id, so each button opens the document it was built for.
            Button link = ChartPrimitives.Action(this, label, text, $"Open {text}", () => Open(kind, id));
            link.HorizontalAlignment = HorizontalAlignment.Left;
            link.Margin = new Thickness(0, 0, 0, 4);
            DetailHost.Children.Add(link);
        }

        /// <summary>Workstation colour words, as the other panes use them: the document's state meaning.</summary>
        private static TileTone Tone(string tone) => tone switch
        {
            "ok" => TileTone.Good,
            "warn" => TileTone.Warning,
            "crit" => TileTone.Critical,
            _ => TileTone.Neutral,
        };
    }
}
