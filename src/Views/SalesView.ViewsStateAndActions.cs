/*
 * Drives the sales panel's view list, insight tiles, status lines and action buttons from state
 * shared across the partial class: rows, book, entity, settings, the live, loading and failure
 * flags and the permission flags. BuildViews fills views from rows and the book's customers and
 * reselects a view. Picking a view, changing the sort or typing in FindBox each end in
 * ApplyFilter. Insight tiles and Open(kind, id) navigate only by selecting a view in ViewList, so
 * they rely on that same path. RenderActions decides its buttons from the DocumentList selection
 * and the book's orders.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Printing;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// What is quoted, what is on order, what customers owe and when, and what came in: one legal
/// entity's selling on its cell. Without a server it shows generated sample data, and once the cell
/// answers it shows that and says when it was read.
/// </summary>
public partial class SalesView
{
    /// <summary>
    /// Rebuilds every view from the current rows, so views that depend on data come and go with it,
    /// and keeps the selected view by name.
    /// </summary>
    private void BuildViews()
    {
        views =
        [
            new("Everything", EverythingGlyph, "Ink2", "Documents", _ => true, true, null),
            new("Quotations", QuotationGlyph, "Accent", "Documents", row => row.Kind == "quotation", false, null),
            new("Orders to invoice", OrderGlyph, "Warn", "Documents", row => row.IsToInvoice, false, null),
            new("Invoices", InvoiceGlyph, "Ink2", "Documents", row => row.Kind == "invoice", false, null),
            new("Unpaid", InvoiceGlyph, "Accent", "Documents", row => row.IsUnpaid, false, null),
        ];
        // Overdue is added only when some row is overdue, so Open("Overdue") finds nothing and
        // does nothing on a book with no overdue rows.
        if (rows.Any(row => row.IsOverdue))
        {
            views.Add(new("Overdue", OverdueGlyph, "Crit", "Documents", row => row.IsOverdue, false, null));
        }
        views.Add(new("Payments received", ReceiptGlyph, "Ok", "Documents", row => row.Kind == "receipt", false, null));
        if (rows.Any(row => row.Kind == "return"))
        {
            views.Add(new("Returns", ReturnGlyph, "Warn", "Documents", row => row.Kind == "return", false, null));
        }
        if (rows.Any(row => row.Kind == "order"))
        {
            // At this point the first five views are fixed, so index 3 puts "All orders" after
            // "Orders to invoice" and ahead of "Invoices".
            views.Insert(3, new("All orders", OrderGlyph, "Ink2", "Documents", row => row.Kind == "order", false, null));
        }
        foreach (var view in views)
        {
            // The count runs before customer views are added, so those keep the labels set in
            // their own initializers.
            view.CountLabel = rows.Count(view.Match).ToString("N0", CultureInfo.CurrentCulture);
        }

        //A section of the list for each customer the book holds, those owing the most first.
        var accounts = (book?.Customers ?? [])
            .OrderByDescending(customer => customer.OutstandingMinor)
            .ThenBy(customer => customer.CustomerName ?? customer.CustomerCode, StringComparer.CurrentCulture);
        foreach (var account in accounts)
        {
            // The id is read once into a local, so each customer's predicate compares rows against
            // a fixed Guid.
            var id = account.CustomerId;
            // The brush is Crit when the customer is over limit or has anything overdue, Accent
            // when they still owe something, and Muted otherwise.
            views.Add(new(
                account.CustomerName ?? account.CustomerCode, CustomerGlyph,
                account.OverLimit || account.OverdueMinor > 0 ? "Crit"
                    : account.OutstandingMinor > 0 ? "Accent"
                    : "Muted",
                "Customers", row => row.CustomerId == id, true, id)
            {
                //CountLabel says what the customer owes, or how many orders are open, or that all is settled.
                CountLabel = account.OutstandingMinor > 0 ? SalesWords.Rupees(account.OutstandingMinor)
                    : account.OpenOrders > 0 ? $"{account.OpenOrders} open" : "settled",
            });
        }
        //Each view's glyph is drawn in its own brush.
        foreach (var view in views)
        {
            // Brushes are resolved after customer views are added, so every view, document or
            // customer, gets one.
            view.GlyphBrush = ChartPrimitives.Token(this, view.BrushKey);
        }
        //The view in hand is kept across a rebuild by its name, where it still exists.
        var keep = (ViewList.SelectedItem as SalesListView)?.Name;
        //The list is grouped by section, once.
        ViewList.Items.GroupDescriptions.Clear();
        // Clearing first stops grouping from stacking up a second Section description when the
        // list is rebuilt.
        ViewList.Items.GroupDescriptions.Add(new PropertyGroupDescription("Section"));
        ViewList.ItemsSource = views;
        // On the first build, or when the kept view has gone (for example Overdue once nothing is
        // overdue), selection falls back to views[0], which is Everything.
        ViewList.SelectedItem = views.Find(view => view.Name == keep) ?? views[0];
    }

    /// <summary>
    /// Rebuilds the tile strip from the book's summary each time; with no summary the strip is left
    /// empty.
    /// </summary>
    private void RenderInsight()
    {
        InsightHost.Children.Clear();
        var summary = book?.Summary;
        if (summary is null)
        {
            return;
        }
        List<InsightItem> tiles =
        [
            new(
                SalesWords.Rupees(summary.OpenOrdersMinor), "on order, to invoice", TileTone.Neutral,
                () => Open("Orders to invoice"),
                $"{summary.OpenOrders:N0} {(summary.OpenOrders == 1 ? "order" : "orders")} still to invoice. Show them."),
        ];
        if (summary.Quotations > 0)
        {
            // The quotation tile appears only when some quotation is waiting, so the strip's
            // length varies with the data.
            tiles.Add(new(
                summary.Quotations.ToString("N0", CultureInfo.CurrentCulture),
                summary.Quotations == 1 ? "quotation waiting" : "quotations waiting", TileTone.Neutral,
                () => Open("Quotations"),
                "Show the quotations not yet confirmed."));
        }
        // This tile takes no action, so it is shown without a click target.
        tiles.Add(new(
            SalesWords.Rupees(summary.InvoicedThisMonthMinor), "invoiced this month", TileTone.Neutral));
        tiles.Add(new(
            SalesWords.Rupees(summary.OwedMinor), "owed by customers", TileTone.Neutral,
            () => Open("Unpaid"),
            $"{summary.UnpaidInvoices:N0} {(summary.UnpaidInvoices == 1 ? "invoice" : "invoices")} with something still owed. Show them."));
        if (summary.DueWithinWeekMinor > 0)
        {
            tiles.Add(new(
                SalesWords.Rupees(summary.DueWithinWeekMinor), "due in 7 days", TileTone.Warning,
                () => Open("Unpaid"), "Show the invoices falling due this week."));
        }
        if (summary.OverdueMinor > 0)
        {
            // Clicking this tile relies on the Overdue view existing, which BuildViews adds only
            // when some row is overdue.
            tiles.Add(new(
                SalesWords.Rupees(summary.OverdueMinor), "overdue", TileTone.Critical,
                () => Open("Overdue"), "Show the invoices past their due date."));
        }
        tiles.Add(new(
            SalesWords.Rupees(summary.ReceivedThisMonthMinor), "received this month", TileTone.Good,
            () => Open("Payments received"), "Show the payments received."));
        if (summary.CustomersOverLimit > 0)
        {
            tiles.Add(new(
                summary.CustomersOverLimit.ToString("N0", CultureInfo.CurrentCulture),
                summary.CustomersOverLimit == 1 ? "customer over their limit" : "customers over their limit", TileTone.Critical));
        }
        InsightHost.Children.Add(InsightStrip.Build(this, tiles));
    }

    /// <summary>
    /// Checks run in order and the first that matches wins: sample data, no entity, a failure with
    /// nothing read, a first read in progress, then the read time with at most one note.
    /// </summary>
    private void RenderState()
    {
        RefreshButton.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        if (!live)
        {
            SubtitleText.Text = $"What is quoted and on order, what customers owe and when, what came in  ·  as at {asAt:dd MMM yyyy}  ·  generated sample data, no server";
            StateNote.Visibility = Visibility.Collapsed;
            return;
        }
        var entityName = entity?.EntityName ?? "no legal entity chosen";
        if (entity is null)
        {
            SubtitleText.Text = "What is quoted and on order, what customers owe and when, what came in";
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = "Choose a legal entity to see its sales.";
            return;
        }
        // A failure with a book already in hand falls through to the partial-read note below, so
        // earlier data stays on screen.
        if (failure is not null && book is null)
        {
            SubtitleText.Text = $"What is quoted and on order, what customers owe and when, what came in  ·  {entityName}";
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = failure.IsRefusal
                ? $"The cell refused to answer: {SalesWords.Describe(failure)}"
                : $"The cell could not be read: {failure.Detail}";
            return;
        }
        // When a reload is in progress and readAt is already set, this is skipped and the earlier
        // read time stays in the subtitle.
        if (loading && readAt is null)
        {
            SubtitleText.Text = $"What is quoted and on order, what customers owe and when, what came in  ·  {entityName}  ·  reading the cell…";
            StateNote.Visibility = Visibility.Collapsed;
            return;
        }
        SubtitleText.Text = $"What is quoted and on order, what customers owe and when, what came in  ·  {entityName}  ·  read from the cell at {readAt?.ToLocalTime():HH:mm:ss}";
        if (failure is not null)
        {
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = $"Part of the selling could not be read: {failure.Detail}";
            return;
        }
        // The missing-settings note waits until something has been read, and is shown only to
        // someone who can sell.
        if (settings is null && readAt is not null && canSell)
        {
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = "Invoices have nowhere to post yet. Say where sales post before raising the first invoice.";
            return;
        }
        // Once settings exist, this note shows only when e-invoicing is exactly "applies"; any
        // other value shows no note.
        if (settings?.EInvoicing == "applies" && canSell)
        {
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = "This entity answered that e-invoicing applies to it. Invoices cannot be raised here until registering them with the IRP is built.";
            return;
        }
        StateNote.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Raised with the customer id of the selected document.
    /// </summary>
    public event EventHandler<Guid>? StatementRequested;

    private void OnStatement(object sender, RoutedEventArgs e)
    {
        // The property pattern both checks that a SalesRow is selected and takes its customer id;
        // without finance permission nothing is raised.
        if (!canViewFinance || DocumentList.SelectedItem is not SalesRow { Data.CustomerId: var customer })
        {
            return;
        }
        StatementRequested?.Invoke(this, customer);
    }

    /// <summary>
    /// Available means a live cell with an entity chosen; most write actions need it together with
    /// the matching permission.
    /// </summary>
    private void RenderActions()
    {
        var available = live && entity is not null;
        var selected = DocumentList.SelectedItem as SalesRow;
        CopyNumberButton.IsEnabled = selected is not null;
        StatementButton.Visibility = Allowed(canViewFinance && selected is not null);
        SettingsButton.Visibility = Allowed(available && canSell);
        PrintSettingsButton.Visibility = Allowed(available && canSell && Letterheads.Live);
        // Printing depends only on the document kind, so it shows on sample data as well.
        PrintButton.Visibility = Allowed(selected?.Data.Kind is "invoice" or "quotation" or "order" or "receipt" or "return");
        NewQuotationButton.Visibility = Allowed(available && canSell);
        ReceiveButton.Visibility = Allowed(available && canReceive);
        // Unlike the other write actions, New invoice is shown whenever nothing is available, and
        // otherwise only with dispatch permission.
        NewInvoiceButton.Visibility = Allowed(!available || canDispatch);
        //The selected quotation or order as the book holds it: only one nothing has been invoiced
        //against can still be cancelled.
        var order = selected?.Data is { } data && (data.Kind is "quotation" or "order")
            ? book?.Orders.FirstOrDefault(order => order.OrderId == data.Id) : null;
        ConfirmButton.Visibility = Allowed(available && canSell && selected?.Data.Kind == "quotation");
        InvoiceHereButton.Visibility = Allowed(available && canDispatch && selected?.Data.IsToInvoice == true);
        CloseOrderButton.Visibility = Allowed(available && canSell && selected?.Data.IsToInvoice == true);
        // A document missing from book.Orders leaves order null, which hides Cancel.
        CancelOrderButton.Visibility = Allowed(available && canSell && order is { State: "quoted" or "open", InvoicedMinor: 0 });
        ReceiveHereButton.Visibility = Allowed(available && canReceive && selected?.Data is { Kind: "invoice", IsUnpaid: true });
        ReturnButton.Visibility = Allowed(available && canDispatch && selected?.Data.Kind == "invoice");
    }

    /// <summary>
    /// Maps a permission check onto Collapsed rather than Hidden, so unavailable buttons take no
    /// space.
    /// </summary>
    private static Visibility Allowed(bool allowed) => allowed ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A name with no matching view is ignored without any error.
    /// </summary>
    private void Open(string viewName)
    {
        if (views.Find(view => view.Name == viewName) is { } view)
        {
            ViewList.SelectedItem = view;
        }
    }

    private void Open(string kind, Guid id)
    {
        // Asking for an order also finds a quotation with that id; a document not in rows is
        // ignored.
        if (!rows.Any(row => row.Id == id && (row.Kind == kind || (kind == "order" && row.Kind == "quotation"))))
        {
            return;
        }
        //The view in hand stays when it already holds the document; otherwise the search is
        //cleared and everything is shown.
        if (ViewList.SelectedItem is not SalesListView
            || !visible.Any(row => row.Id == id))
        {
            // Clearing the text raises OnFindTextChanged and selecting Everything raises
            // OnViewChanged, each calling ApplyFilter before visible is searched below.
            FindBox.Text = string.Empty;
            Open("Everything");
        }
        //The document is selected where the filtered list shows it and brought into sight.
        if (visible.FirstOrDefault(row => row.Id == id) is { } on)
        {
            // The selection is taken from visible, so the row selected is the one the list shows.
            DocumentList.SelectedItem = on;
            DocumentList.ScrollIntoView(on);
        }
    }

    private void OnViewChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void OnSortChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// The button is shown only when live, so a reload is never started from sample data.
    /// </summary>
    private void OnRefreshClicked(object sender, RoutedEventArgs e) => Load();

    private void OnFindTextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder shows only while the box is empty.
        FindPlaceholder.Visibility = FindBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }
}
