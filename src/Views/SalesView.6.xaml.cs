namespace Dalvodor.Windows.ClientGate.Views;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.CostCenters;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Parties;
using Dalvodor.Windows.ClientGate.Printing;
using Dalvodor.Windows.ClientGate.Domain.Sales;

public partial class SalesView
{
    // --- the desk in step with the ledger --------------------------------

    /// <summary>What is listed now the view and the search words have been applied.</summary>
    private void ApplyFilter()
    {
        if (ViewList.SelectedItem is not SalesListView view)
        {
            return;
        }

        var term = FindBox.Text.Trim();
        // Words are only matched against rows the view already lets through. A blank or all-space
        // search keeps the whole view.
        IEnumerable<SalesRowData> matched = rows!.Where(view.Match);
        if (term.Length > 0)
        {
            matched = matched.Where(row =>
                row.Search.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // The selected id is taken before the list is replaced, so the same document stays
        // selected when it survives the new filter or sort.
        var keepId = (DocumentList.SelectedItem as SalesRow)?.Id;
        IEnumerable<SalesRow> dressed = matched.Select(Dress);
        // Index 0 and any unknown index sort newest first. NaturalOrder breaks ties between
        // document numbers on the same date.
        IOrderedEnumerable<SalesRow> sorted = SortBox.SelectedIndex switch
        {
            1 => dressed.OrderBy(row => row.Date).ThenBy(row => row.Number, NaturalOrder.Instance),
            2 => dressed.OrderByDescending(row => row.AmountMinor)
                .ThenByDescending(row => row.Date),
            3 => dressed.OrderBy(row => row.CustomerName, StringComparer.CurrentCulture)
                .ThenByDescending(row => row.Date),
            _ => dressed.OrderByDescending(row => row.Date)
                .ThenByDescending(row => row.Number, NaturalOrder.Instance),
        };
        visible = new BookList<SalesRow>(sorted.ToList());

        // While this flag is set, OnRowSelectionChanged returns at once. Swapping ItemsSource and
        // re-selecting would otherwise render the detail and close an open form for every
        // selection the rebuild causes.
        rebuildingRows = true;
        try
        {
            DocumentList.Items.GroupDescriptions.Clear();
            if (view.Grouped)
            {
                DocumentList.Items.GroupDescriptions.Add(new PropertyGroupDescription("KindLabel"));
            }

            DocumentList.ItemsSource = visible;
            ViewTitle.Text = view.Name;
            ViewNote.Text = ViewSummary(view);
            EmptyNote.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The order of tests matters. A live desk with no rows at all shows the loading note
            // or the first-invoice prompt. Only a desk that holds rows blames the search or the
            // view for an empty list.
            EmptyNote.Text = live && rows.Count == 0 && failure is null && loading
                ? "Reading the cell…"
                : live && rows.Count == 0 && failure is null
                    ? "Nothing sold yet. Raise the first invoice to begin."
                    : term.Length > 0
                        ? "No documents match this search in " + view.Name +
                          ". Clear the search or choose Everything."
                        : "No documents in " + view.Name + " yet. Choose Everything to see other documents.";

            // When the kept document is filtered out, the first row is selected instead. An empty
            // list leaves nothing selected, and the detail pane then shows its note.
            var keep = visible.FirstOrDefault(row => row.Id == keepId);
            if (keep is not null)
            {
                DocumentList.SelectedItem = keep;
            }
            else if (visible.Count > 0)
            {
                DocumentList.SelectedIndex = 0;
            }
        }
        finally
        {
            rebuildingRows = false;
        }

        // The detail is rendered outside the try block, after rebuildingRows is cleared, so it
        // reads the final selection. Actions are left alone while a form is open.
        RenderDetail();
        if (form == SalesForm.None)
        {
            RenderActions();
        }
    }

    /// <summary>What the chosen view holds: the count and the rupees that make it one.</summary>
    private string ViewSummary(SalesListView view)
    {
        var count = visible!.Count;
        var reading = count == 1 ? "1 document" : $"{count:N0} documents";
        // A sum of -1 marks a view whose documents do not add up to one figure; the summary then
        // shows only the count. Views are matched by their display name, so renaming a view drops
        // its total.
        var sum = view.Name switch
        {
            "Unpaid" or "Overdue" => OutstandingOf(visible),
            "Orders to invoice" => StillToInvoiceOf(visible),
            "Returns" or "Payments received" or "Quotations" or "All orders" or "Invoices"
                => visible.Sum(row => row.AmountMinor),
            _ => -1L,
        };
        var label = view.Name switch
        {
            "Unpaid" or "Overdue" => " owed",
            "Orders to invoice" => " to invoice",
            _ => string.Empty,
        };
        // For example, three unpaid invoices read "3 documents  ·  " followed by the Rupees text
        // of their outstanding sum and " owed".
        return sum >= 0
            ? $"{reading}  ·  {SalesWords.Rupees(sum)}{label}"
            : reading;
    }

    /// <summary>What stays on the shown invoices: the cell's own figure for each.</summary>
    private long OutstandingOf(IReadOnlyList<SalesRow> shown)
    {
        var ids = new HashSet<Guid>(shown.Select(row => row.Id));
        return (book?.Invoices ?? Array.Empty<SalesInvoiceSummary>())
            .Where(invoice => ids.Contains(invoice.InvoiceId))
            .Sum(invoice => invoice.OutstandingMinor);
    }

    /// <summary>What the shown orders still need raised, from the cell's own totals.</summary>
    private long StillToInvoiceOf(IReadOnlyList<SalesRow> shown)
    {
        var ids = new HashSet<Guid>(shown.Select(row => row.Id));
        return (book?.Orders ?? Array.Empty<SalesOrderSummary>())
            .Where(order => ids.Contains(order.OrderId))
            .Sum(order => order.TotalMinor - order.InvoicedMinor);
    }

    /// <summary>
    /// Any kind not named here falls through to the last look, so returns and unknown kinds share
    /// it.
    /// </summary>
    private static (string Glyph, string Tone, string Soft) Look(string kind) => kind switch
    {
        "quotation" => ("\uE8BD", "Accent", "AccentSoft"),
        "order" => ("\uE7BF", "Series1", "SeriesTrack"),
        "invoice" => ("\uE8A5", "Ink2", "Surface2"),
        "receipt" => ("\uE8C7", "Ok", "OkSoft"),
        _ => ("\uE7A7", "Warn", "WarnSoft"),
    };

    private SalesRow Dress(SalesRowData data)
    {
        var (glyph, tone, soft) = Look(data.Kind);
        return new SalesRow(data, glyph, ChartPrimitives.Token(this, tone), ChartPrimitives.Token(this, soft));
    }

    private void OnRowSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (rebuildingRows)
        {
            return;
        }

        RenderDetail();
        RenderActions();
        // Changing the document closes any open form except Settings, since such a form belongs to
        // the previously selected document.
        if (form is not SalesForm.None and not SalesForm.Settings)
        {
            CloseForm();
        }
    }

    /// <summary>Right press selects the row, so the shortcut's document is the one printed or copied.</summary>
    private void OnRowRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The press may land on text inside a row. ContainerFromElement walks up to the
        // ListBoxItem, and gives nothing when the press lands outside every row.
        if (ItemsControl.ContainerFromElement(DocumentList, (DependencyObject)e.OriginalSource)
            is ListBoxItem item)
        {
            item.IsSelected = true;
            item.Focus();
        }
    }

    /// <summary>Send the chosen document to its configured printer.</summary>
    private async void OnPrintClicked(object sender, RoutedEventArgs e)
    {
        if (DocumentList.SelectedItem is not SalesRow row
            || Units() is not { } units
            || Template() is not { } template)
        {
            return;
        }

        Busy(true);
        ActionNote.Text = "Reading the document…";
        ActionNote.Foreground = ChartPrimitives.Token(this, "InkSoft");
        try
        {
            // The full detail is read before anything is printed, so the company-name check and
            // the print job both use the cell's current figures.
            var detail = await ReadDetailAsync(row);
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

            // A null choice means the user dismissed the dialog, and nothing is sent.
            var chosen = await Dalvodor.Windows.ClientGate.Printing.PrintChoices.AskAsync(
                row.Kind, row.Number, SalesPrintAssignment.DocumentPrinter,
                SalesPrintAssignment.StartingCopies, SalesPrintAssignment.UsualCopies,
                SalesPrintAssignment.Marks);
            if (chosen is null)
            {
                ActionNote.Text = "Nothing printed.";
                ShowWriteResult("Nothing was sent to the printer.", false, null);
                return;
            }

            await PrintSupervision.SendAsync(
                PrintJobs.OfSales(detail, row.KindLabel, row.Number, row.Date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture),
                    DocumentFootnote(row.Kind), units, template, chosen.Printer, chosen.Copies, chosen.Mark),
                ShowWriteResult);
        }
        catch (PeriodClosedException ex)
        {
            ActionNote.Text = "Nothing printed.";
            ShowWriteResult(ex.Message, false, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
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

    private void OnPrintSettingsClicked(object sender, RoutedEventArgs e)
    {
        // The entity is copied once, so the null check and the call read the same value.
        var owner = entity;
        if (owner is not null)
        {
            PrintSettingsWindow.Show(owner.LegalEntityId, owner.EntityName);
        }
    }

    private void OnCopyNumberClicked(object sender, RoutedEventArgs e)
    {
        if (DocumentList.SelectedItem is not SalesRow row)
        {
            return;
        }

        try
        {
            Clipboard.SetText(row.Number);
            ActionNote.Text = row.Number + " copied to the clipboard.";
        }
        catch (ExternalException)
        {
            ActionNote.Text = "The clipboard is busy; try again.";
        }
    }

    /// <summary>One line with the cell's own words, right where the press happened.</summary>
    private void ShowWriteResult(string message, bool refused, string? code)
    {
        // The notice sits at the top of the detail pane, so the pane is scrolled up to keep it in
        // view.
        DetailScroller.ScrollToTop();
        WriteResult.Visibility = Visibility.Visible;
        WriteResult.Background = ChartPrimitives.Token(this, refused ? "WarnSoft" : "OkSoft");
        WriteResultText.Text = message;
        WriteResultText.Foreground = ChartPrimitives.Token(this, refused ? "Warn" : "Ok");
        WriteResult.ToolTip = code is null ? null : "The cell's code: " + code;
    }

    // --- the open document ------------------------------------------------

    /// <summary>
    /// The selected document: its summary card, then its facts, lines and
    /// chain as the cell reads them.
    /// </summary>
    private void RenderDetail()
    {
        DetailHost.Children.Clear();
        // Each render bumps the generation, so an async read that finishes after the user has
        // moved on can see it is stale and draw nothing into the pane.
        var generation = ++detailGeneration;
        if (DocumentList.SelectedItem is not SalesRow row)
        {
            PaneFacts.Note(this, DetailHost, live && rows!.Count == 0
                ? loading ? "Reading the cell…" : "Nothing sold yet. Raise the first invoice to begin."
                : "Select a document to see its facts, its lines and what followed it.");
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
            case "quotation":
            case "order":
                RenderOrder(row, generation);
                break;
            case "invoice":
                RenderInvoice(row, generation);
                break;
            case "receipt":
                RenderReceipt(row);
                break;
            default:
                RenderReturn(row);
                break;
        }
    }

    /// <summary>
    /// This handler is async void and is started without an await. The generation and selection
    /// checks after each await stop a slow read from writing into a newer document's pane.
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
            // A failed read is reported only while the same row is still selected, so an old error
            // never lands under another document.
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
        // A document with no customer id is shown as a walk-in, whatever name it carries.
        PaneFacts.Fact(this, DetailHost, "From", order.CustomerId is { } customerId ? order.CustomerName : "a walk-in");
        PaneFacts.Fact(this, DetailHost, "Dated", order.Date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture));
        if (order.Reference is { Length: > 0 } reference)
        {
            PaneFacts.Fact(this, DetailHost, "Reference", reference, copyable: true);
        }

        // When nothing remains to raise, the total is labelled as raised in full.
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
        if (order.Invoices.Count == 0)
        {
            // This note appears only when no invoices are linked. The wording depends on the kind
            // and on whether anything remains.
            PaneFacts.Note(this, DetailHost,
                order.Kind == SalesOrderKind.Quotation
                    ? "An approved quotation becomes an order to raise."
                    : order.Remaining > 0
                        ? "Partly raised as invoices; the rest is still to go."
                        : "Held for these invoices.");
        }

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

        PaneFacts.Fact(this, DetailHost,
            invoice.Kind == SalesInvoiceKind.SalesReturn ? "Total credited" : "Total raised",
            SalesWords.Rupees(invoice.TotalMinor), false);
        // The customer pill appears only while something is owed, or shows Settled for a positive
        // total. A zero-total invoice gets no pill.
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

    private async void RenderReceipt(SalesRow row)
    {
        // Receipts are read from the loaded book, not fetched. If the receipt is not in the book,
        // only the summary card stays.
        if (book?.Receipts.FirstOrDefault(candidate => candidate.ReceiptId == row.Id) is not { } receipt)
        {
            return;
        }

        // Receipts never receive a generation argument, so the current generation is captured here
        // before the await and compared after it.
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
        // Any part of the amount not set against invoices is shown as still on account.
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
        var invoices = new List<SalesInvoiceSummary>();
        // These are every invoice of the same customer with some settlement, not only the invoices
        // this receipt paid.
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

    private static string StatusLabel(string status) => status switch
    {
        "quarantined" => "quarantine",
        "available" => "stock",
        "on_hold" => "hold",
        "rejected" => "rejected stock",
        _ => status,
    };

    /// <summary>
    /// The lines are copied into a list so the item source is a fixed snapshot rather than a
    /// deferred query.
    /// </summary>
    private void Lines(IEnumerable<PaneLine> lines)
    {
        DetailHost.Children.Add(new ItemsControl
        {
            ItemsSource = lines.ToList(),
            ItemTemplate = (DataTemplate)FindResource("PaneLineTemplate"),
            IsTabStop = false,
        });
    }

    private void Link(string kind, Guid id, string text)
    {
        var label = ChartPrimitives.Text(this, text, "CardNote");
        label.TextWrapping = TextWrapping.Wrap;
        label.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        var link = ChartPrimitives.Action(this, label, text, "Open " + text, () => Open(kind, id));
        link.HorizontalAlignment = HorizontalAlignment.Left;
        link.Margin = new Thickness(0, 0, 0, 4);
        DetailHost.Children.Add(link);
    }

    private static Dalvodor.Windows.ClientGate.Charts.TileTone Tone(string tone) => tone switch
    {
        "ok" => Dalvodor.Windows.ClientGate.Charts.TileTone.Good,
        "warn" => Dalvodor.Windows.ClientGate.Charts.TileTone.Warning,
        "crit" => Dalvodor.Windows.ClientGate.Charts.TileTone.Critical,
        _ => Dalvodor.Windows.ClientGate.Charts.TileTone.Neutral,
    };

    // --- the cell -----------------------------------------------------

    /// <param name="orderId">The order folio's guid, from the book lists.</param>
    private Task<SalesOrderDetail> ReadOrderAsync(Guid orderId)
    {
        // When the gate cannot read orders, the document is built from an empty summary list, and
        // no call reaches the cell.
        var gate = Gate();
        var folio = orderId.Serialize();
        return gate is Dalvodor.Windows.ClientGate.Domain.Sales.ISalesOrderReader reader
            ? Supervisor.RunAsync(() => reader.OrderAsync(new SalesOrderReadRequest(folio)))
            : Task.FromResult(Document.OfOrder(folio, Array.Empty<SalesOrderSummary>())!);
    }

    /// <param name="invoiceId">The invoice folio's guid, from the book lists.</param>
    private Task<SalesInvoiceDetail> ReadInvoiceAsync(Guid invoiceId)
    {
        var gate = Gate();
        var folio = invoiceId.Serialize();
        return gate is ISalesReader reader
            ? Supervisor.RunAsync(() => reader.InvoiceAsync(new SalesInvoiceReadRequest(folio)))
            : Task.FromResult(Document.OfInvoice(folio, Array.Empty<SalesInvoiceSummary>())!);
    }
}
