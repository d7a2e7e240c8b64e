/*
 * Turns the loaded purchase book into one flat row per order, receipt, bill, payment and return,
 * and drives the buying desk's list around those rows. Each row carries a state label, a tone,
 * flags for the views and a text for the search. RenderAll rebuilds the view list, the figure
 * tiles, the subtitle and state note, the filtered list and the action buttons, in that order.
 * ApplyFilter needs the view that BuildViews selects, and it ends by rendering the detail pane and
 * the actions. The methods share the book, rows, views, visible, the open form and the permission
 * flags.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Printing;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The list side of the buying desk: the rows over the loaded book, the views and the search over
/// them, the figures above them, and the actions the selected document allows.
/// </summary>
public partial class PurchasesView
{
    /// <summary>Asks the shell for the selected document's supplier statement.</summary>
    public event EventHandler<Guid>? StatementRequested;

    /// <summary>
    /// The workbench rows over the loaded book: orders, receipts, bills, payments and returns.
    /// </summary>
    private static List<PurchaseRowData> BuildRows(PurchaseBook book, DateOnly asAt)
    {
        // The "due soon" window is seven days and includes both ends, as on the sales desk.
        var dueSoonTo = asAt.AddDays(7);
        // Rows are added kind by kind: orders, then receipts, bills, payments and returns.
        // ApplyFilter later sorts them for display.
        var result = new List<PurchaseRowData>();
        foreach (var order in book.Orders)
        {
            // Only the states "open" and "partly_received" count as open. Every other order state
            // is treated as closed.
            var open = order.State is "open" or "partly_received";
            // Late means expected strictly before asAt while something is still to come.
            var late = open && order.ExpectedOn is { } expected && expected < asAt;
            // For an open order expected on 12 Mar with asAt on 14 Mar, the date reads "was
            // expected 12 Mar". With no expected date it reads "no date given".
            var date = order.ExpectedOn is { } on ? $"{(late ? "was expected" : "expected")} {on:dd MMM}" : "no date given";
            // An open order with something already received shows what remains: total 10,000 with
            // 4,000 received gives 6,000 still to come. Otherwise the meta is the line count. The
            // checked subtraction throws on overflow.
            var meta = open && order.ReceivedMinor > 0
                ? $"{PurchaseWords.Rupees(checked(order.TotalMinor - order.ReceivedMinor))} still to come"
                : order.LineCount == 1 ? "1 line, before GST" : $"{order.LineCount} lines, before GST";
            // Open orders are crit when late and warn when on time. Received orders are ok, and
            // any other state is muted.
            var tone = order.State switch
            {
                "open" or "partly_received" => late ? "crit" : "warn",
                "received" => "ok",
                _ => "muted"
            };
            // The six flags are set only for their own kind: orders set the first two, receipts
            // the third and bills the last three. The final text joins the number and the
            // supplier, using the supplier code when no name is held.
            result.Add(new PurchaseRowData("order", order.OrderId, order.Number, order.SupplierId,
                order.SupplierName ?? order.SupplierCode, order.OrderedOn, date, order.TotalMinor, meta,
                PurchaseWords.OrderState(order.State), tone, open, late, false, false, false, false,
                $"{order.Number} {order.SupplierName ?? order.SupplierCode}"));
        }

        foreach (var receipt in book.Receipts)
        {
            var posted = receipt.State == "posted";
            // A receipt is waiting for a bill only when it is posted and not yet billed.
            var unbilled = posted && !receipt.Billed;
            // An undone receipt wears the muted tone, which is what keeps a return off it.
            var (state, tone) = (posted, unbilled) switch
            {
                (false, _) => (PurchaseWords.DocumentState(receipt.State), "muted"),
                (_, true) => ("To bill", "accent"),
                _ => ("Billed", "ok")
            };
            // A receipt with something returned says so in place of its challan and warehouse.
            result.Add(new PurchaseRowData("receipt", receipt.ReceiptId, receipt.Number, receipt.SupplierId,
                receipt.SupplierName ?? receipt.SupplierCode, receipt.ReceivedOn,
                receipt.OrderNumber is { } against ? $"against {against}" : "no order", receipt.ValueMinor,
                receipt.Returned ? "some of it sent back" : $"challan {receipt.ChallanNumber}  ·  into {receipt.WarehouseCode}",
                state, tone, false, false, unbilled, false, false, false,
                $"{receipt.Number} {receipt.SupplierName ?? receipt.SupplierCode} {receipt.ChallanNumber} {receipt.OrderNumber ?? string.Empty}"));
        }

        foreach (var bill in book.Bills)
        {
            var posted = bill.State == "posted";
            // Only a posted bill with a positive outstanding amount counts as owed. Undone and
            // settled bills never count as overdue or due soon.
            var outstanding = posted && bill.OutstandingMinor > 0;
            // Overdue means due strictly before asAt, so a bill due today counts as due soon.
            var isOverdue = outstanding && bill.DueOn < asAt;
            // With asAt on 10 Mar, bills due on 10 Mar and on 17 Mar are due soon, a bill due on
            // 18 Mar is neither, and a bill due on 9 Mar is overdue.
            var isDueSoon = outstanding && !isOverdue && bill.DueOn <= dueSoonTo;
            var date = !posted ? "undone" : outstanding ? (isOverdue ? $"was due {bill.DueOn:dd MMM}" : $"due {bill.DueOn:dd MMM}") : "settled";
            // A part-paid bill shows what is still owed, and an untouched one shows its GST.
            var meta = outstanding
                ? (bill.PaidMinor > 0 ? $"{PurchaseWords.Rupees(bill.OutstandingMinor)} still owed" : $"incl. {PurchaseWords.Rupees(bill.TaxMinor)} GST")
                : posted ? "paid in full" : "nothing owed";
            // Arm order matters: undone and paid beat everything, then overdue, then due soon.
            var (state, tone) = (posted, outstanding, isOverdue, isDueSoon) switch
            {
                (false, _, _, _) => (PurchaseWords.DocumentState(bill.State), "muted"),
                (_, false, _, _) => ("Paid", "ok"),
                (_, _, true, _) => ("Overdue", "crit"),
                (_, _, _, true) => ("Due soon", "warn"),
                _ when bill.PaidMinor <= 0 => ("Unpaid", "accent"),
                _ => ("Part paid", "accent")
            };
            result.Add(new PurchaseRowData("bill", bill.BillId, bill.Number, bill.SupplierId,
                bill.SupplierName ?? bill.SupplierCode, bill.BillDate, date, bill.TotalMinor, meta,
                state, tone, false, false, false, outstanding, isOverdue, isDueSoon,
                $"{bill.Number} {bill.SupplierName ?? bill.SupplierCode} {bill.SupplierInvoiceNumber ?? string.Empty}"));
        }

        foreach (var payment in book.Payments)
        {
            // What was not set against a bill stays on account with the supplier.
            var onAccount = checked(payment.AmountMinor - payment.AllocatedMinor);
            // A payment of 10,000 with 7,500 allocated shows 2,500 on account. A non-empty
            // reference takes the place of the paying account in the date text.
            result.Add(new PurchaseRowData("payment", payment.PaymentId, payment.Number, payment.SupplierId,
                payment.SupplierName ?? payment.SupplierCode, payment.PaidOn,
                payment.Reference is { Length: > 0 } reference ? reference : $"from {payment.FromAccountCode}", payment.AmountMinor,
                onAccount > 0 ? $"{PurchaseWords.Rupees(onAccount)} on account" : $"from {payment.FromAccountCode}",
                payment.Reversed ? "Undone" : "Paid", payment.Reversed ? "muted" : "ok", false, false, false, false, false, false,
                $"{payment.Number} {payment.SupplierName ?? payment.SupplierCode} {payment.Reference ?? string.Empty}"));
        }

        foreach (var note in book.Returns)
        {
            // A null note state means no note was raised. A state not named here is labelled
            // through LedgerLabels.DraftState and wears the accent tone.
            var (state, tone) = note.NoteState switch
            {
                "awaiting_approval" or "draft" => ("Note to approve", "warn"),
                "approved" or "posted" => ("Note posted", "ok"),
                "cancelled" or "rejected" => ("Note not posted", "muted"),
                null => ("No note", "muted"),
                _ => (LedgerLabels.DraftState(note.NoteState), "accent")
            };
            result.Add(new PurchaseRowData("return", note.ReturnId, note.Number, note.SupplierId,
                note.SupplierName ?? note.SupplierCode, note.ReturnedOn, $"against {note.ReceiptNumber}",
                note.ValueMinor, note.Reason, state, tone, false, false, false, false, false, false,
                $"{note.Number} {note.SupplierName ?? note.SupplierCode} {note.ReceiptNumber}"));
        }

        return result;
    }

    /// <summary>
    /// Only a receipt that is neither billed nor returned, or a bill nothing has been paid against,
    /// can be undone, as the book holds them.
    /// </summary>
    private bool Undoable(PurchaseRowData row) => row.Kind switch
    {
        "receipt" => book?.Receipts.FirstOrDefault(receipt => receipt.ReceiptId == row.Id) is { State: "posted", Billed: false, Returned: false },
        "bill" => book?.Bills.FirstOrDefault(bill => bill.BillId == row.Id) is { State: "posted", PaidMinor: 0 },
        _ => false
    };

    /// <summary>
    /// The brushes are looked up from theme tokens when views and rows are built, so a theme change
    /// has to rebuild everything.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e) => RenderAll();

    private void RenderAll()
    {
        // BuildViews comes first because ApplyFilter reads the view it selects, and ApplyFilter
        // comes before RenderActions so the actions see the reselected row.
        BuildViews();
        RenderInsight();
        RenderState();
        ApplyFilter();
        RenderActions();
    }

    private void BuildViews()
    {
        // These two views are always listed, so views[0] is always Everything.
        views =
        [
            new("Everything", EverythingGlyph, "Ink2", "Documents", _ => true, true),
            new("Awaiting delivery", WaitingGlyph, "Warn", "Documents", row => row.IsOpenOrder, false),
        ];
        // Late deliveries, overdue bills and returns are listed only while the rows hold one.
        if (rows.Any(row => row.IsPastDue))
        {
            views.Add(new("Late deliveries", OverdueGlyph, "Crit", "Documents", row => row.IsPastDue, false));
        }
        // The remaining document views are always listed, in this order, and their position here
        // sets their place in the list.
        views.Add(new("All orders", OrderGlyph, "Ink2", "Documents", row => row.Kind == "order", false));
        views.Add(new("Receipts", ReceiptGlyph, "Ink2", "Documents", row => row.Kind == "receipt", false));
        views.Add(new("To bill", ReceiptGlyph, "Accent", "Documents", row => row.IsUnbilled, false));
        views.Add(new("Bills", BillGlyph, "Ink2", "Documents", row => row.Kind == "bill", false));
        views.Add(new("Unpaid", BillGlyph, "Accent", "Documents", row => row.IsUnpaid, false));
        if (rows.Any(row => row.IsOverdue))
        {
            views.Add(new("Overdue", OverdueGlyph, "Crit", "Documents", row => row.IsOverdue, false));
        }
        views.Add(new("Payments", PaymentGlyph, "Ok", "Documents", row => row.Kind == "payment", false));
        if (rows.Any(row => row.Kind == "return"))
        {
            views.Add(new("Returns", ReturnGlyph, "Warn", "Documents", row => row.Kind == "return", false));
        }
        foreach (var view in views)
        {
            // Counts are taken before the supplier sections are added, because those sections set
            // CountLabel to what is owed instead of a count.
            view.CountLabel = rows.Count(view.Match).ToString("N0", CultureInfo.CurrentCulture);
        }

        // A section of the list for each supplier the book holds, those owed the most first. The
        // id is copied into a local so each supplier's filter keeps its own id.
        foreach (var account in (book?.Suppliers ?? [])
            .OrderByDescending(supplier => supplier.OutstandingMinor)
            .ThenBy(supplier => supplier.SupplierName ?? supplier.SupplierCode, StringComparer.CurrentCulture))
        {
            var id = account.SupplierId;
            // A supplier section is crit when something is overdue, accent when something is owed
            // and muted when settled. Its filter matches rows by supplier id.
            views.Add(new(
                account.SupplierName ?? account.SupplierCode, SupplierGlyph,
                account.OverdueMinor > 0 ? "Crit" : account.OutstandingMinor > 0 ? "Accent" : "Muted",
                "Suppliers", row => row.SupplierId == id, true, id)
            {
                CountLabel = account.OutstandingMinor > 0 ? PurchaseWords.Rupees(account.OutstandingMinor)
                    : account.OpenOrders > 0 ? $"{account.OpenOrders} open" : "settled",
            });
        }
        foreach (var view in views)
        {
            // The brush keys are resolved against the theme in force at this moment.
            view.GlyphBrush = ChartPrimitives.Token(this, view.BrushKey);
        }
        // The view in hand is kept across a rebuild by its name, where it still exists.
        var keep = (ViewList.SelectedItem as PurchaseView)?.Name;
        ViewList.Items.GroupDescriptions.Clear();
        // Grouping by Section puts the document views and the supplier sections under separate
        // headings.
        ViewList.Items.GroupDescriptions.Add(new PropertyGroupDescription("Section"));
        ViewList.ItemsSource = views;
        // When the earlier view was not rebuilt, for example Overdue once nothing is overdue, the
        // selection falls back to Everything.
        ViewList.SelectedItem = views.Find(view => view.Name == keep) ?? views[0];
    }

    private void RenderInsight()
    {
        // The strip is cleared first, so a book with no summary leaves it empty and does not keep
        // stale tiles.
        InsightHost.Children.Clear();
        var summary = book?.Summary;
        if (summary is null)
        {
            return;
        }
        // The first tile is always shown. The late-delivery, due-within-a-week and overdue tiles
        // appear only when their figure is positive. Each tile opens its view by name, and Open
        // does nothing when that view was not built.
        List<InsightItem> tiles =
        [
            new(
                PurchaseWords.Rupees(summary.OpenOrdersMinor), "on order, still to come", TileTone.Neutral,
                () => Open("Awaiting delivery"),
                $"{summary.OpenOrders:N0} {(summary.OpenOrders == 1 ? "order" : "orders")} awaiting delivery. Show them."),
        ];
        if (summary.OrdersPastDue > 0)
        {
            tiles.Add(new(
                summary.OrdersPastDue.ToString("N0", CultureInfo.CurrentCulture),
                summary.OrdersPastDue == 1 ? "delivery late" : "deliveries late", TileTone.Warning,
                () => Open("Late deliveries"), "Show the orders past their expected date."));
        }
        tiles.Add(new(
            PurchaseWords.Rupees(summary.UnbilledReceiptsMinor), "received, not billed", TileTone.Neutral,
            () => Open("To bill"),
            $"{summary.UnbilledReceipts:N0} {(summary.UnbilledReceipts == 1 ? "receipt" : "receipts")} waiting for the supplier's bill. Show them."));
        tiles.Add(new(
            PurchaseWords.Rupees(summary.UnpaidMinor), "owed to suppliers", TileTone.Neutral,
            () => Open("Unpaid"),
            $"{summary.UnpaidBills:N0} {(summary.UnpaidBills == 1 ? "bill" : "bills")} with something still owed. Show them."));
        if (summary.DueWithinWeekMinor > 0)
        {
            tiles.Add(new(
                PurchaseWords.Rupees(summary.DueWithinWeekMinor), "due in 7 days", TileTone.Warning,
                () => Open("Unpaid"), "Show the bills falling due this week."));
        }
        if (summary.OverdueMinor > 0)
        {
            tiles.Add(new(
                PurchaseWords.Rupees(summary.OverdueMinor), "overdue", TileTone.Critical,
                () => Open("Overdue"), "Show the bills past their due date."));
        }
        tiles.Add(new(
            PurchaseWords.Rupees(summary.PaidThisMonthMinor), "paid this month", TileTone.Good,
            () => Open("Payments"), "Show the payments made."));
        InsightHost.Children.Add(InsightStrip.Build(this, tiles));
    }

    private void RenderState()
    {
        // Refresh is offered only for live data. Sample data has no server to read again.
        RefreshButton.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        if (!live)
        {
            SubtitleText.Text = $"What is on order, what came in, what is owed to suppliers and when  ·  as at {asAt:dd MMM yyyy}  ·  generated sample data, no server";
            StateNote.Visibility = Visibility.Collapsed;
            return;
        }
        // The checks below run in order of precedence: no entity, a failed read with no book, a
        // first read still in progress, and then a loaded book with a partial failure or no
        // posting settings.
        var entityName = entity?.EntityName ?? "no legal entity chosen";
        if (entity is null)
        {
            SubtitleText.Text = "What is on order, what came in, what is owed to suppliers and when";
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = "Choose a legal entity to see its purchases.";
            return;
        }
        if (failure is not null && book is null)
        {
            SubtitleText.Text = $"What is on order, what came in, what is owed to suppliers and when  ·  {entityName}";
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = failure.IsRefusal
                ? $"The cell refused to answer: {PurchaseWords.Describe(failure)}"
                : $"The cell could not be read: {failure.Detail}";
            return;
        }
        // Loading with no earlier read time means a first read. A reload after a successful read
        // falls through and keeps showing the last read time.
        if (loading && readAt is null)
        {
            SubtitleText.Text = $"What is on order, what came in, what is owed to suppliers and when  ·  {entityName}  ·  reading the cell…";
            StateNote.Visibility = Visibility.Collapsed;
            return;
        }
        SubtitleText.Text = $"What is on order, what came in, what is owed to suppliers and when  ·  {entityName}  ·  read from the cell at {readAt?.ToLocalTime():HH:mm:ss}";
        if (failure is not null)
        {
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = $"Part of the buying could not be read: {failure.Detail}";
            return;
        }
        // The missing-settings warning appears only after a read has finished, and only for users
        // who may buy.
        if (settings is null && readAt is not null && canBuy)
        {
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = "Bills have nowhere to post yet. Use \"Where purchases post\" before recording the first bill.";
            return;
        }
        StateNote.Visibility = Visibility.Collapsed;
    }

    private void OnStatement(object sender, RoutedEventArgs e)
    {
        // Statements are only for users who may see finance, and only for a selected row.
        if (!canViewFinance || DocumentList.SelectedItem is not PurchaseRow { Data.SupplierId: var supplier })
        {
            return;
        }
        // The shell receives the supplier's id, not the document's.
        StatementRequested?.Invoke(this, supplier);
    }

    private void RenderActions()
    {
        // Actions that write are offered only on live data with a chosen entity.
        var available = live && entity is not null;
        var selected = (DocumentList.SelectedItem as PurchaseRow)?.Data;
        CopyNumberButton.IsEnabled = selected is not null;
        StatementButton.Visibility = Allowed(canViewFinance && selected is not null);
        SettingsButton.Visibility = Allowed(available && canBuy);
        // Without a live entity the New order button is always shown, so the sample says how to
        // record purchases.
        NewOrderButton.Visibility = Allowed(!available || canBuy);
        ReceiveButton.Visibility = Allowed(available && canReceive);
        BillButton.Visibility = Allowed(available && canBuy);
        PayButton.Visibility = Allowed(available && canPay);
        // Print acts on the order in the detail pane.
        PrintButton.Visibility = Allowed(selected?.Kind == "order");
        // The per-document actions also need the selected row's flag, so they disappear when
        // nothing fitting is selected.
        ReceiveHereButton.Visibility = Allowed(available && canReceive && selected is { IsOpenOrder: true });
        BillHereButton.Visibility = Allowed(available && canBuy && selected is { IsUnbilled: true });
        PayHereButton.Visibility = Allowed(available && canPay && selected is { IsUnpaid: true });
        // A return can be started only from a receipt whose tone is not muted, which keeps undone
        // receipts out.
        ReturnButton.Visibility = Allowed(available && canBuy && selected is { Kind: "receipt" } && selected.StateTone != "muted");
        CloseOrderButton.Visibility = Allowed(available && canBuy && selected is { IsOpenOrder: true });
        // Cancelling needs the book's own record of the order: still open with nothing received.
        CancelOrderButton.Visibility = Allowed(available && canBuy && selected is { Kind: "order" } row
            && book?.Orders.FirstOrDefault(order => order.OrderId == row.Id) is { State: "open", ReceivedMinor: 0 });
        // Undoing a receipt needs the receive permission, and undoing a bill needs the buy
        // permission. Undoable decides whether the book's record allows it at all.
        UndoButton.Visibility = Allowed(available && selected is { } undone && Undoable(undone)
            && (undone.Kind == "receipt" ? canReceive : canBuy));
    }

    private static Visibility Allowed(bool allowed) => allowed ? Visibility.Visible : Visibility.Collapsed;

    private void Open(string viewName)
    {
        // An unknown view name is ignored, and the current selection stays.
        if (views.Find(view => view.Name == viewName) is { } view)
        {
            ViewList.SelectedItem = view;
        }
    }

    private void Open(string kind, Guid id)
    {
        // A document that is not among the loaded rows is ignored.
        if (!rows.Any(row => row.Id == id && row.Kind == kind))
        {
            return;
        }
        // The view in hand stays when it already holds the document; otherwise the search is
        // cleared and everything is shown.
        if (ViewList.SelectedItem is not PurchaseView || !visible.Any(row => row.Id == id))
        {
            FindBox.Text = string.Empty;
            Open("Everything");
        }
        // If the document is still not visible after the reset, the selection is left as it was.
        if (visible.FirstOrDefault(row => row.Id == id) is { } on)
        {
            DocumentList.SelectedItem = on;
            DocumentList.ScrollIntoView(on);
        }
    }

    /// <summary>What is listed now the view and the search words have been applied.</summary>
    private void ApplyFilter()
    {
        // With no view selected, the list is left as it is.
        if (ViewList.SelectedItem is not PurchaseView view)
        {
            return;
        }

        var term = FindBox.Text.Trim();
        // Rows first pass the view's Match, then the search. The search is a case-insensitive
        // substring test against the row's joined text.
        IEnumerable<PurchaseRowData> matched = rows.Where(view.Match);
        if (term.Length > 0)
        {
            matched = matched.Where(row => row.Search.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // The selected id is taken before ItemsSource is replaced, so the same document can be
        // selected again after the rebuild.
        var keepId = (DocumentList.SelectedItem as PurchaseRow)?.Id;
        IEnumerable<PurchaseRow> dressed = matched.Select(Dress);
        // Index 1 sorts oldest first, 2 sorts largest amount first, and 3 sorts by supplier name.
        // Any other index, including -1, sorts newest first, with ties broken by number.
        visible = (SortBox.SelectedIndex switch
        {
            1 => dressed.OrderBy(row => row.Date).ThenBy(row => row.Number, StringComparer.CurrentCulture),
            2 => dressed.OrderByDescending(row => row.AmountMinor).ThenByDescending(row => row.Date),
            3 => dressed.OrderBy(row => row.SupplierName, StringComparer.CurrentCulture).ThenByDescending(row => row.Date),
            _ => dressed.OrderByDescending(row => row.Date).ThenByDescending(row => row.Number, StringComparer.CurrentCulture),
        }).ToList();

        // While this flag is set, OnRowSelectionChanged returns at once, so the rebuild does not
        // render the detail and close an open form for every selection it causes.
        rebuildingRows = true;
        try
        {
            DocumentList.Items.GroupDescriptions.Clear();
            // Only views built as grouped, such as Everything and the supplier sections, get
            // headings by kind.
            if (view.Grouped)
            {
                DocumentList.Items.GroupDescriptions.Add(new PropertyGroupDescription("KindLabel"));
            }

            DocumentList.ItemsSource = visible;
            ViewTitle.Text = view.Name;
            ViewNote.Text = ViewSummary(view);
            EmptyNote.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The message is chosen in order. A live, empty book still loading says it is reading,
            // and an empty book after loading invites the first delivery. An empty result in a
            // non-empty book blames the search when there is one, and the view otherwise.
            EmptyNote.Text = live && rows.Count == 0 && failure is null && loading
                ? "Reading the cell…"
                : live && rows.Count == 0 && failure is null
                    ? "Nothing bought yet. Receive the first delivery to begin."
                    : term.Length > 0
                        ? "No documents match this search in " + view.Name + ". Clear the search or choose Everything."
                        : "No documents in " + view.Name + " yet. Choose Everything to see other documents.";

            // The earlier document stays selected when it is still visible. Otherwise the first
            // row is selected, and an empty list has no selection.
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
            // The flag is cleared in finally, so an exception during the rebuild cannot leave
            // selection handling switched off.
            rebuildingRows = false;
        }

        RenderDetail();
        // While a form is open, the action buttons are left as they are.
        if (form == PurchaseForm.None)
        {
            RenderActions();
        }
    }

    /// <summary>What the chosen view holds: the count and the rupees that make it one.</summary>
    private string ViewSummary(PurchaseView view)
    {
        var reading = visible.Count == 1 ? "1 document" : $"{visible.Count:N0} documents";
        // The sums are taken only over the documents the view and the search leave visible.
        var ids = new HashSet<Guid>(visible.Select(row => row.Id));
        // A sum of -1 marks a view whose documents do not add up to one figure.
        var (sum, label) = view.Name switch
        {
            "Unpaid" or "Overdue" => ((book?.Bills ?? []).Where(bill => ids.Contains(bill.BillId)).Sum(bill => bill.OutstandingMinor), " owed"),
            "Awaiting delivery" or "Late deliveries" => ((book?.Orders ?? []).Where(order => ids.Contains(order.OrderId)).Sum(order => order.TotalMinor - order.ReceivedMinor), " to come"),
            "To bill" => (visible.Sum(row => row.AmountMinor), " to bill"),
            "All orders" or "Receipts" or "Bills" or "Payments" or "Returns" => (visible.Sum(row => row.AmountMinor), string.Empty),
            _ => (-1L, string.Empty),
        };
        return sum >= 0 ? $"{reading}  ·  {PurchaseWords.Rupees(sum)}{label}" : reading;
    }

    /// <summary>Any kind not named here falls through to the last look.</summary>
    private static (string Glyph, string Tone, string Soft) Look(string kind) => kind switch
    {
        "order" => (OrderGlyph, "Series1", "SeriesTrack"),
        "receipt" => (ReceiptGlyph, "Accent", "AccentSoft"),
        "bill" => (BillGlyph, "Ink2", "Surface2"),
        "payment" => (PaymentGlyph, "Ok", "OkSoft"),
        _ => (ReturnGlyph, "Warn", "WarnSoft"),
    };

    private PurchaseRow Dress(PurchaseRowData data)
    {
        // Each row's brushes are looked up from the current theme when it is dressed.
        var (glyph, tone, soft) = Look(data.Kind);
        return new PurchaseRow(data, glyph, ChartPrimitives.Token(this, tone), ChartPrimitives.Token(this, soft));
    }

    private void OnRowSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selections caused by ApplyFilter's own rebuild are ignored. ApplyFilter renders the
        // detail itself once it has finished.
        if (rebuildingRows)
        {
            return;
        }

        RenderDetail();
        RenderActions();
        // The settings form stays open across selection changes, and every other form is closed.
        if (form is not PurchaseForm.None and not PurchaseForm.Settings)
        {
            CloseForm();
        }
    }

    private void OnViewChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void OnSortChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => Load();

    private void OnFindTextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder shows only while the search box is empty.
        FindPlaceholder.Visibility = FindBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    /// <summary>A return, drawn from the loaded book: what went back, why, and the receipt it came in on.</summary>
    private void RenderReturn(PurchaseRow row)
    {
        // A return missing from the book leaves the pane as it is.
        var note = book?.Returns.FirstOrDefault(candidate => candidate.ReturnId == row.Id);
        if (note is null)
        {
            return;
        }

        // detail records the return now shown in the pane.
        detail = note;
        PaneFacts.Heading(this, DetailHost, "Return");
        PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
        PaneFacts.Fact(this, DetailHost, "Returned on", note.ReturnedOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
        PaneFacts.Fact(this, DetailHost, "Why", note.Reason, false);
        PaneFacts.Fact(this, DetailHost, "Value", PurchaseWords.Rupees(note.ValueMinor), false);
        PaneFacts.Heading(this, DetailHost, "Lines");
        // Each line's value is quantity times rate, rounded to whole minor units with
        // decimal.Round's default to-even rule, so 2.5 at 101 gives 252.5, which rounds to 252.
        Lines(note.Lines.Select(line => new PaneLine(
            line.ItemName ?? line.ItemCode, line.ItemCode,
            PurchaseWords.Rupees((long)decimal.Round(line.Quantity * line.RateMinor)),
            PurchaseWords.Quantity(line.Quantity, line.UqcCode))));
        PaneFacts.Heading(this, DetailHost, "Chain");
        Link("receipt", note.ReceiptId, $"Against receipt {note.ReceiptNumber}");
    }

    /// <summary>Shows an order on A4, on the entity's letterhead, ready for the supplier.</summary>
    private async Task PrintPurchaseOrderAsync(PurchaseOrderDetail order)
    {
        ActionNote.Text = "Preparing the print…";
        // The document is built without blocking the UI, and the note stays until it is ready.
        var document = await BusinessPrints.PurchaseOrderAsync(order, entity?.EntityName ?? "Your company");
        ActionNote.Text = string.Empty;
        // The preview offers letterhead settings only when an entity is chosen and
        // Letterheads.Live is set. Otherwise it gets null.
        PrintPreviewWindow.Show(document,
            entity is { } e && Letterheads.Live ? () => PrintSettingsWindow.Show(e.LegalEntityId, e.EntityName) : null);
    }
}
