/*
 * Drives the sales desk's detail pane and document printing. Printing reads the selected
 * document's detail, refuses a document whose company has no name or has no printer assigned, asks
 * for printer, copies and mark, then sends the job. Three render methods fill DetailHost with
 * facts, lines and chain links for an order, an invoice or a receipt. Orders and invoices are read
 * through ReadOrderAsync and ReadInvoiceAsync, while receipts come from the book. Each render
 * checks after its await whether the selection has moved on, and if it has it draws nothing.
 */
namespace Dalvodor.Windows.ClientGate.Views;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Members of another version of the sales desk, moved out of SalesView.ListAndDetail.cs: a printer
/// queue, order and invoice folios and receipt details that this version's domain does not hold.
/// Out of the build.
/// </summary>
public partial class SalesView
{
    /// <summary>Send the chosen document to its configured printer.</summary>
    private async void OnPrintClicked(object sender, RoutedEventArgs e)
    {
        // Any missing selection, unit set or template ends the click silently, before the desk is
        // marked busy.
        if (DocumentList.SelectedItem is not SalesRow row
            || Units() is not { } units
            || Template() is not { } template)
        {
            return;
        }

        // The finally block clears the busy state on every path out of the try, the early returns
        // included.
        Busy(true);
        ActionNote.Text = "Reading the document…";
        ActionNote.Foreground = ChartPrimitives.Token(this, "InkSoft");
        try
        {
            var detail = await ReadDetailAsync(row);
            // A company without a name stops the print here, before any printer check or prompt.
            if (detail.CompanyName.Length == 0)
            {
                ActionNote.Text = "The company is not named yet.";
                ShowWriteResult(
                    "Name the company on the stock desk first. A document with no name on the top should not go out.",
                    true, null);
                return;
            }

            if (!PrintSupervision.HasPrinter(SalesPrintAssignment.DocumentPrinter))
            {
                ActionNote.Text = "No printer is chosen yet.";
                ShowWriteResult(SalesPrintAssignment.NoPrinter, true, null);
                return;
            }

            var chosen = await Dalvodor.Windows.ClientGate.Printing.PrintChoices.AskAsync(
                row.Kind, row.Number, SalesPrintAssignment.DocumentPrinter,
                SalesPrintAssignment.StartingCopies, SalesPrintAssignment.UsualCopies,
                SalesPrintAssignment.Marks);
            // A null choice means the prompt was dismissed; this is reported as nothing printed
            // rather than as a failure.
            if (chosen is null)
            {
                ActionNote.Text = "Nothing printed.";
                ShowWriteResult("Nothing was sent to the printer.", false, null);
                return;
            }

            // The date is formatted as day, short month and year in the current culture.
            // ShowWriteResult is handed over so the print supervision can report the outcome
            // itself.
            await PrintSupervision.SendAsync(
                PrintJobs.OfSales(detail, row.KindLabel, row.Number, row.Date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture),
                    DocumentFootnote(row.Kind), units, template, chosen.Printer, chosen.Copies, chosen.Mark),
                ShowWriteResult);
        }
        catch (PeriodClosedException ex)
        {
            // A closed period shows its own message unchanged, unlike other failures, which get
            // wrapped below.
            ActionNote.Text = "Nothing printed.";
            ShowWriteResult(ex.Message, false, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellations are left out of this catch; every other failure is reported with its
            // message and a hint to retry.
            ActionNote.Text = "Nothing printed.";
            ShowWriteResult(
                "The document could not be put on the printer: " + ex.Message +
                " Try again in a moment.", false, null);
        }
        finally
        {
            Busy(false);
        }
    }


    /// <summary>
    /// The generation passed in is compared, together with the row, after the read. A read that
    /// finishes after the user has picked another document is then dropped instead of drawn over
    /// the newer pane.
    /// </summary>
    private async void RenderOrder(SalesRow row, int generation)
    {
        SalesOrderDetail order;
        try
        {
            order = await ReadOrderAsync(row.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed read still honours the selection check, so an error for a row no longer
            // shown is not drawn.
            if (!StillSelected(row, generation))
            {
                return;
            }

            PaneFacts.Heading(this, DetailHost, "Order");
            PaneFacts.Note(this, DetailHost, "The cell would not return the lines: " + ex.Message);
            return;
        }

        if (!StillSelected(row, generation))
        {
            return;
        }

        PaneFacts.Heading(this, DetailHost, SalesWords.Title(order.Kind));
        // A customer id selects the stored name; an order with no customer id shows as a walk-in.
        PaneFacts.Fact(this, DetailHost, "From", order.CustomerId is { } customerId ? order.CustomerName : "a walk-in");
        PaneFacts.Fact(this, DetailHost, "Dated", order.Date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture));
        if (order.Reference is { Length: > 0 } reference)
        {
            PaneFacts.Fact(this, DetailHost, "Reference", reference, copyable: true);
        }

        // The label depends on what remains: with anything left to raise it reads as the total and
        // a second fact shows the remainder, and with nothing left it reads as raised in full.
        PaneFacts.Fact(this, DetailHost, order.Remaining > 0
                ? SalesWords.Title(order.Kind) + " total"
                : "Raised in full",
            SalesWords.Rupees(order.TotalMinor), false);
        if (order.Remaining > 0)
        {
            PaneFacts.Fact(this, DetailHost, "Still to raise", SalesWords.Rupees(order.Remaining), false);
        }

        PaneFacts.PillFact(this, DetailHost,
            order.Kind == SalesOrderKind.Quotation ? "Awaiting the customer" : "At the warehouse",
            SalesWords.StatusLabel(order.Status), Tone(PaintTones.StatusTone(order.Status)));

        PaneFacts.Heading(this, DetailHost, "Lines");
        if (order.Lines.Count == 0)
        {
            PaneFacts.Note(this, DetailHost, "The cell holds no line items.");
        }
        else
        {
            // A line's caption appears only when the order's wastage caption flag is set. It then
            // names the discounted amount when the line has wastage, or says there is none.
            Lines(order.Lines.Select(line => new PaneLine(
                line.ProductName + "  ·  " + SalesWords.SignedGrams(line.AsGold),
                SalesWords.StatusLabel(line.Status),
                SalesWords.Rupees(line.LineTotalMinor),
                order.WastageCaptionEnabled
                    ? line.WastageMinor > 0
                        ? "30% making discount on " + SalesWords.Rupees(line.WastageMinor)
                        : "No making discount on this line"
                    : null)));
        }

        PaneFacts.Heading(this, DetailHost, "Chain");
        // With no invoices, the note is chosen first by kind (quotation), then by whether an
        // amount remains.
        if (order.Invoices.Count == 0)
        {
            PaneFacts.Note(this, DetailHost,
                order.Kind == SalesOrderKind.Quotation
                    ? "An approved quotation becomes an order to raise."
                    : order.Remaining > 0
                        ? "Partly raised as invoices; the rest is still to go."
                        : "Held for these invoices.");
        }

        // Each invoice becomes a link whose text adds the outstanding amount only when it is above
        // zero, e.g. total 50000 and outstanding 12000 minor units give both figures and "still
        // owed".
        foreach (var invoice in order.Invoices)
        {
            Link("invoice", invoice.InvoiceId,
                "Invoice " + invoice.Number + "  ·  " + SalesWords.Rupees(invoice.TotalMinor) +
                (invoice.OutstandingMinor > 0
                    ? "  ·  " + SalesWords.Rupees(invoice.OutstandingMinor) + " still owed"
                    : string.Empty));
        }
    }

    private async void RenderInvoice(SalesRow row, int generation)
    {
        SalesInvoiceDetail invoice;
        try
        {
            invoice = await ReadInvoiceAsync(row.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (!StillSelected(row, generation))
            {
                return;
            }

            PaneFacts.Heading(this, DetailHost, "Invoice");
            PaneFacts.Note(this, DetailHost, "The cell would not return the lines: " + ex.Message);
            return;
        }

        if (!StillSelected(row, generation))
        {
            return;
        }

        PaneFacts.Heading(this, DetailHost, SalesWords.Title(invoice.Kind));
        PaneFacts.Fact(this, DetailHost, "To", invoice.CustomerId is { } customerId ? invoice.CustomerName : "a walk-in");
        PaneFacts.Fact(this, DetailHost, "Dated", invoice.Date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture));
        if (invoice.Reference is { Length: > 0 } reference)
        {
            PaneFacts.Fact(this, DetailHost, "Reference", reference, copyable: true);
        }

        // Sales returns read as credited; every other invoice kind reads as raised.
        PaneFacts.Fact(this, DetailHost,
            invoice.Kind == SalesInvoiceKind.SalesReturn ? "Total credited" : "Total raised",
            SalesWords.Rupees(invoice.TotalMinor), false);
        // An outstanding amount gives a warning pill built from the invoice's Paise value. With
        // nothing outstanding, only a positive total earns the settled pill, so a zero invoice
        // shows no balance pill.
        if (invoice.OutstandingMinor > 0)
        {
            PaneFacts.Fact(this, DetailHost, "Still owed", SalesWords.Rupees(invoice.OutstandingMinor), false);
            PaneFacts.PillFact(this, DetailHost, "Customer balance",
                SalesWords.Rupees(invoice.Paise), Dalvodor.Windows.ClientGate.Charts.TileTone.Warning);
        }
        else if (invoice.TotalMinor > 0)
        {
            PaneFacts.PillFact(this, DetailHost, "Customer balance", "Settled",
                Dalvodor.Windows.ClientGate.Charts.TileTone.Good);
        }

        // The flag decides only whether the subtotal is drawn here.
        if (invoice.WastageCaptionEnabled && (invoice.WastageMinor > 0 || invoice.WastageTaxMinor > 0))
        {
            PaneFacts.Heading(this, DetailHost, "Subtotaled");
            PaneFacts.Fact(this, DetailHost, "Making discount", "30% on every metal line", false);
            PaneFacts.Fact(this, DetailHost, "Of which",
                SalesWords.Rupees(invoice.WastageMinor) +
                (invoice.WastageTaxMinor > 0
                    ? "  ·  " + SalesWords.Rupees(invoice.WastageTaxMinor) + " tax on it"
                    : string.Empty), false);
        }

        PaneFacts.Heading(this, DetailHost, invoice.Kind == SalesInvoiceKind.SalesReturn ? "Credited lines" : "Lines");
        if (invoice.Lines.Count == 0)
        {
            PaneFacts.Note(this, DetailHost, "The cell holds no line items.");
        }
        else
        {
            // The line text gives both weights in signed grams. The caption follows the same flag
            // rule as on orders, adding the tax on the wastage only when that tax is above zero.
            Lines(invoice.Lines.Select(line => new PaneLine(
                line.ProductName + "  ·  " + SalesWords.SignedGrams(line.AsGold) + "  ·  " +
                SalesWords.SignedGrams(line.MakeAsGold) + " of it making",
                SalesWords.StatusLabel(line.DeliveryStatus),
                SalesWords.Rupees(line.LineTotalMinor),
                invoice.WastageCaptionEnabled
                    ? line.WastageMinor > 0
                        ? "30% making discount on " + SalesWords.Rupees(line.WastageMinor) +
                          (line.WastageTaxMinor > 0 ? "  ·  " + SalesWords.Rupees(line.WastageTaxMinor) + " tax on that" : string.Empty)
                        : "No making discount on this line; quantity and weight still count"
                    : null)));
        }

        PaneFacts.Heading(this, DetailHost, "Chain");
        // Each chain entry appears only when its value is present: the source order as a link, and
        // the works order as a plain fact with a due date when one is set.
        if (invoice.Against is { } folio)
        {
            Link("order", folio.SalesOrderId, "From " + SalesWords.Title(folio.Kind).ToLowerInvariant() + " " + folio.Number);
        }

        if (invoice.WorksOrder is { } works)
        {
            PaneFacts.Fact(this, DetailHost, "Works order",
                works.Number + "  ·  " + works.Kind + (works.DueDate is { } due
                    ? "  ·  due " + due.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)
                    : string.Empty),
                false);
        }

        // The ledger note is shown only for a sales return with no receipts.
        if (invoice.Kind == SalesInvoiceKind.SalesReturn && invoice.Receipts.Count == 0)
        {
            PaneFacts.Note(this, DetailHost, "Set against the customer's live folios on the ledger.");
        }

        foreach (var receipt in invoice.Receipts)
        {
            Link("receipt", receipt.ReceiptId,
                receipt.ReceivedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture) + "    " +
                SalesWords.ModeLabel(receipt.Mode) + "    " + SalesWords.Rupees(receipt.AmountMinor));
        }
    }

    /// <summary>
    /// Receipts are drawn from the book's receipt list. A missing book or receipt leaves the pane
    /// untouched, and only the details read goes to the cell.
    /// </summary>
    private async void RenderReceipt(SalesRow row)
    {
        if (book?.Receipts.FirstOrDefault(candidate => candidate.ReceiptId == row.Id) is not { } receipt)
        {
            return;
        }

        // The counter is captured before the await and compared after it; any change in
        // detailGeneration meanwhile drops this render.
        var generation = detailGeneration;
        ReceiptDetails? details = null;
        try
        {
            details = await ReceiptDetailsAsync(receipt.ReceiptId);
        }
        catch (Exception)
        {
            // The filed note's context simply is not shown.
        }

        if (generation != detailGeneration)
        {
            return;
        }

        PaneFacts.Heading(this, DetailHost, "Payment received");
        PaneFacts.Fact(this, DetailHost, "Received on", receipt.ReceivedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture));
        PaneFacts.Fact(this, DetailHost, "How", SalesWords.ModeLabel(receipt.Mode));
        PaneFacts.Fact(this, DetailHost, "Into", receipt.IntoAccountCode);
        PaneFacts.Fact(this, DetailHost, "Amount", SalesWords.Rupees(receipt.AmountMinor));
        // Till and folio figures appear only when details were read and show a subtotal above
        // zero. The making facts also need taken wastage above zero.
        if (details is not null && details.SubtotalMinor > 0)
        {
            PaneFacts.Fact(this, DetailHost, "Against the till",
                SalesWords.Rupees(details.SubtotalMinor), false);
            PaneFacts.Fact(this, DetailHost, "On the folio",
                SalesWords.Rupees(details.ToFolioMinor), false);
            if (details.WastageTakenMinor > 0)
            {
                PaneFacts.Fact(this, DetailHost, "Of which making",
                    "Set against " + SalesWords.Rupees(details.WastageTakenMinor) +
                    " of making the folio carried", false);
                PaneFacts.PillFact(this, DetailHost, "Making balance",
                    SalesWords.Rupees(details.WastageRemainingMinor) + " still due",
                    TileTone.Warning);
            }
        }

        PaneFacts.Fact(this, DetailHost, "Set against invoices", SalesWords.Rupees(receipt.AllocatedMinor), false);
        // The unallocated part shows as on account, e.g. 10000 received with 7500 allocated leaves
        // a 2500 pill.
        if (receipt.AmountMinor > receipt.AllocatedMinor)
        {
            PaneFacts.PillFact(this, DetailHost, "On account",
                SalesWords.Rupees(receipt.AmountMinor - receipt.AllocatedMinor),
                Dalvodor.Windows.ClientGate.Charts.TileTone.Warning);
        }

        if (receipt.Reference is { Length: > 0 } reference)
        {
            PaneFacts.Fact(this, DetailHost, "Reference", reference, copyable: true);
        }

        if (receipt.Notes is { Length: > 0 } notes)
        {
            PaneFacts.Fact(this, DetailHost, "Notes", notes);
        }

        PaneFacts.Heading(this, DetailHost, "Chain");
        // The chain lists the book's invoices for this receipt's customer that have some amount
        // settled; a missing book gives an empty list and the "not set" note.
        var invoices = new List<SalesInvoiceSummary>();
        invoices.AddRange((book?.Invoices ?? Array.Empty<SalesInvoiceSummary>()).Where(invoice =>
            invoice.CustomerId == receipt.CustomerId && invoice.SettledMinor > 0));
        var touched = new BookList<SalesInvoiceSummary>(invoices);
        if (touched.Count == 0)
        {
            PaneFacts.Note(this, DetailHost, "Not set against any invoice.");
        }

        foreach (var invoice in touched)
        {
            Link("invoice", invoice.InvoiceId,
                "Invoice " + invoice.Number + "  ·  " + SalesWords.Rupees(invoice.TotalMinor) +
                (invoice.OutstandingMinor > 0
                    ? "  ·  " + SalesWords.Rupees(invoice.OutstandingMinor) + " still owed"
                    : string.Empty));
        }
    }

    // --- the cell -----------------------------------------------------

    /// <param name="orderId">The order folio's guid, from the book lists.</param>
    private Task<SalesOrderDetail> ReadOrderAsync(Guid orderId)
    {
        // When the gate offers an order reader, the read runs through the supervisor. Otherwise
        // the detail is built locally from the folio and an empty summary list, with no call made.
        var gate = Gate();
        var folio = orderId.Serialize();
        return gate is Dalvodor.Windows.ClientGate.Domain.Sales.ISalesOrderReader reader
            ? Supervisor.RunAsync(() => reader.OrderAsync(new SalesOrderReadRequest(folio)))
            : Task.FromResult(Document.OfOrder(folio, Array.Empty<SalesOrderSummary>())!);
    }

    /// <param name="invoiceId">The invoice folio's guid, from the book lists.</param>
    private Task<SalesInvoiceDetail> ReadInvoiceAsync(Guid invoiceId)
    {
        // Same choice as for orders: the gate's sales reader when present, else a detail built
        // locally from the folio alone.
        var gate = Gate();
        var folio = invoiceId.Serialize();
        return gate is ISalesReader reader
            ? Supervisor.RunAsync(() => reader.InvoiceAsync(new SalesInvoiceReadRequest(folio)))
            : Task.FromResult(Document.OfInvoice(folio, Array.Empty<SalesInvoiceSummary>())!);
    }
}
