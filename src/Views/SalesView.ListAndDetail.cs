/*
 * Keeps the sales document list and the detail pane in step with the loaded rows. ApplyFilter
 * narrows the rows by the chosen view and the search words, gives each a glyph and theme brushes,
 * and sorts them by the sort box. It then rebinds the list while rebuildingRows holds selection
 * handling off, and restores the earlier selection by Id or else picks the first row. RenderDetail
 * clears the pane, bumps detailGeneration and sends each document kind to its loader or renderer.
 * The handlers further down react to selection, right press, copying a number and print settings,
 * and show write results in a banner.
 */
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
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Printing;
using Dalvodor.Windows.ClientGate.Domain.Sales;

public partial class SalesView
{
    // --- the desk in step with the ledger --------------------------------

    /// <summary>What is listed now the view and the search words have been applied.</summary>
    private void ApplyFilter()
    {
        // With no view selected nothing is rebuilt, and the list keeps whatever it showed before.
        if (ViewList.SelectedItem is not SalesListView view)
        {
            return;
        }

        var term = FindBox.Text.Trim();
        // The view's own predicate runs first; the search words then match as a case-insensitive
        // substring of each row's Search text.
        IEnumerable<SalesRowData> matched = rows!.Where(view.Match);
        if (term.Length > 0)
        {
            matched = matched.Where(row =>
                row.Search.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // Only the Id is kept, because Dress builds new SalesRow objects on every pass, so the old
        // object would never be found again by reference.
        var keepId = (DocumentList.SelectedItem as SalesRow)?.Id;
        IEnumerable<SalesRow> dressed = matched.Select(Dress);
        // Index 1 sorts oldest first, 2 sorts largest amount first and 3 sorts by customer name in
        // the current culture. Any other index, including -1 when nothing is chosen, sorts newest
        // first, with numbers compared by NaturalOrder.Instance.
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
        // The list is built once so that the binding, Count, FirstOrDefault and ViewSummary all
        // see the same rows.
        visible = new Domain.Boundaries.BoundaryList<SalesRow>(sorted.ToList());

        // Replacing ItemsSource and setting the selection both raise SelectionChanged. The flag
        // makes OnRowSelectionChanged return early, so the detail renders once, after the finally
        // block, instead of once for each change along the way.
        rebuildingRows = true;
        try
        {
            // Cleared on every pass so that moving between grouped and ungrouped views never
            // stacks a second group description.
            DocumentList.Items.GroupDescriptions.Clear();
            if (view.Grouped)
            {
                DocumentList.Items.GroupDescriptions.Add(new PropertyGroupDescription("KindLabel"));
            }

            DocumentList.ItemsSource = visible;
            ViewTitle.Text = view.Name;
            ViewNote.Text = ViewSummary(view);
            EmptyNote.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The note shows only when nothing is listed. Rows still loading give the reading
            // message; a load that found no rows gives the first-invoice prompt. Otherwise the
            // note blames either the search or the view.
            EmptyNote.Text = live && rows.Count == 0 && failure is null && loading
                ? "Reading the cell…"
                : live && rows.Count == 0 && failure is null
                    ? "Nothing sold yet. Raise the first invoice to begin."
                    : term.Length > 0
                        ? "No documents match this search in " + view.Name +
                          ". Clear the search or choose Everything."
                        : "No documents in " + view.Name + " yet. Choose Everything to see other documents.";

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
            // Set back in finally so that an exception cannot leave selection handling switched
            // off.
            rebuildingRows = false;
        }

        RenderDetail();
        // Actions are redrawn only when no form is open, so an open form's buttons are not
        // replaced.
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
        // -1 means no money figure for this view, and the summary then shows the count alone. A
        // sum below zero takes the same path, since only sums of zero or more are printed.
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
        return sum >= 0
            ? $"{reading}  ·  {SalesWords.Rupees(sum)}{label}"
            : reading;
    }

    /// <summary>What stays on the shown invoices: the cell's own figure for each.</summary>
    private long OutstandingOf(IReadOnlyList<SalesRow> shown)
    {
        // Rows are matched to the book's invoice summaries by Id. Ids with no summary add nothing,
        // and a null book gives 0.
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
    /// Every kind other than the four named ones falls to the return glyph and the warning tones.
    /// </summary>
    private static (string Glyph, string Tone, string Soft) Look(string kind) => kind switch
    {
        "quotation" => (QuotationGlyph, "Accent", "AccentSoft"),
        "order" => (OrderGlyph, "Series1", "SeriesTrack"),
        "invoice" => (InvoiceGlyph, "Ink2", "Surface2"),
        "receipt" => (ReceiptGlyph, "Ok", "OkSoft"),
        _ => (ReturnGlyph, "Warn", "WarnSoft"),
    };

    private SalesRow Dress(SalesRowData data)
    {
        var (glyph, tone, soft) = Look(data.Kind);
        return new SalesRow(data, glyph, ChartPrimitives.Token(this, tone), ChartPrimitives.Token(this, soft));
    }

    private void OnRowSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes made during ApplyFilter's rebuild are ignored; ApplyFilter renders the
        // detail itself when it finishes.
        if (rebuildingRows)
        {
            return;
        }

        RenderDetail();
        RenderActions();
        // Choosing another document closes any open form except Settings, which stays open.
        if (form is not SalesForm.None and not SalesForm.Settings)
        {
            CloseForm();
        }
    }

    /// <summary>Right press selects the row, so the shortcut's document is the one printed or copied.</summary>
    private void OnRowRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement walks up from the pressed element to its ListBoxItem. A press on
        // empty space finds no item and leaves the selection as it was.
        if (ItemsControl.ContainerFromElement(DocumentList, (DependencyObject)e.OriginalSource)
            is ListBoxItem item)
        {
            item.IsSelected = true;
            item.Focus();
        }
    }

    private void OnPrintSettingsClicked(object sender, RoutedEventArgs e)
    {
        // Read into a local once, so the null check and the call see the same entity.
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

        // Clipboard.SetText throws ExternalException while another process holds the clipboard,
        // and the note then asks the user to retry.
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
    private void ShowWriteResult(string message, bool refused, string? code = null)
    {
        // Scrolling to the top keeps the banner in view. The cell's code appears only as a
        // tooltip, and only when one was given.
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
        // Each render takes a new generation number and hands it to the async loaders. This lets a
        // late result be told apart from the current detailGeneration.
        var generation = ++detailGeneration;
        if (DocumentList.SelectedItem is not SalesRow row)
        {
            // With no rows loaded, the note repeats the list's loading or first-invoice message;
            // otherwise it asks for a selection.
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

        // Quotations and orders share one loader, and receipts render at once. Any other kind is
        // treated as a return.
        switch (row.Kind)
        {
            case "quotation":
            case "order":
                // The loaders' tasks are not awaited, so RenderDetail returns while they are still
                // running.
                LoadOrderAsync(row, generation);
                break;
            case "invoice":
                LoadInvoiceAsync(row, generation);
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
    /// Turns stock status codes into short words; any unknown code passes through unchanged.
    /// </summary>
    private static string StatusLabel(string status) => status switch
    {
        "quarantined" => "quarantine",
        "available" => "stock",
        "on_hold" => "hold",
        "rejected" => "rejected stock",
        _ => status,
    };

    private void Lines(IEnumerable<PaneLine> lines)
    {
        // ToList takes a snapshot, so the binding does not enumerate a lazy sequence more than
        // once.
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
        // The action captures kind and id, so pressing it opens that exact document through Open.
        var link = ChartPrimitives.Action(this, label, text, "Open " + text, () => Open(kind, id));
        link.HorizontalAlignment = HorizontalAlignment.Left;
        link.Margin = new Thickness(0, 0, 0, 4);
        DetailHost.Children.Add(link);
    }

    /// <summary>
    /// Any tone word other than ok, warn or crit shows as Neutral.
    /// </summary>
    private static Dalvodor.Windows.ClientGate.Charts.TileTone Tone(string tone) => tone switch
    {
        "ok" => Dalvodor.Windows.ClientGate.Charts.TileTone.Good,
        "warn" => Dalvodor.Windows.ClientGate.Charts.TileTone.Warning,
        "crit" => Dalvodor.Windows.ClientGate.Charts.TileTone.Critical,
        _ => Dalvodor.Windows.ClientGate.Charts.TileTone.Neutral,
    };
}
