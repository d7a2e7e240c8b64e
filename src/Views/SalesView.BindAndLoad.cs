/*
 * Binds the sales workbench to data readers according to what the signed-in principal may do,
 * loads the sales book, and turns it into workbench rows. Bind drops any reader the principal
 * lacks permission for and compares the result with the previous binding. From that it either
 * reloads, keeps the current data and refreshes only actions and state, or falls back to the
 * sample book derived in Show. Load fetches all sales lists in parallel, discards its answer if
 * loadGeneration has moved on, then builds rows with BuildRows and redraws through RenderAll.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Tries the exact DateFormats in the current culture, then in the invariant culture, then a
    /// free parse in the current culture, and the first success wins; the text is trimmed first
    /// because exact parsing rejects surrounding spaces.
    /// </summary>
    static bool TryDate(string text, out DateOnly date)
    {
        var t = text.Trim();
        return DateOnly.TryParseExact(t, DateFormats, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
               || DateOnly.TryParseExact(t, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
               || DateOnly.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Strips the rupee sign and any "Rs" in any letter case, parses a number that may carry group
    /// separators in the current culture, and converts to paise by multiplying by 100 and rounding
    /// half away from zero. In a culture using "," for groups and "." for decimals, "Rs 1,234.565"
    /// gives 123456.5, which becomes 123457 paise; unparseable text yields false with paise 0.
    /// </summary>
    static bool TryRupees(string text, out long paise)
    {
        var trimmed = text.Replace("₹", string.Empty, StringComparison.Ordinal)
                          .Replace("Rs", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out var rupees))
        {
            paise = (long)decimal.Round(rupees * 100m, 0, MidpointRounding.AwayFromZero);
            return true;
        }
        paise = 0;
        return false;
    }

    /// <summary>
    /// Splits on CR or LF separately, so "\r\n" leaves an empty piece between them;
    /// RemoveEmptyEntries drops that piece, and with TrimEntries it also drops blank and
    /// whitespace-only lines.
    /// </summary>
    static List<string> SplitLines(string text)
        => text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    readonly ObservableCollection<SalesLineDraft> lineDrafts = [];
    readonly Dictionary<Guid, SalesInvoiceDetail> invoiceCache = [];
    List<CustomerChoice> customers = [];
    List<ItemChoice> items = [];
    List<StoreChoice> stores = [];
    List<AccountChoice> accounts = [];
    List<DocumentCheck> checks = [];
    List<SalesReturnLineDraft> returnLines = [];
    readonly HashSet<(Guid LegalEntityId, int Unit)> numberingTried = [];
    IReadOnlyList<LedgerSeries> numbering = [];
    readonly ObservableCollection<PaymentDraft> payments = [];
    /// <summary>
    /// The date that due and overdue states are judged against: today at construction and at each
    /// load, but the snapshot's own date while showing sample data.
    /// </summary>
    DateOnly asAt = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// All rows built by BuildRows from the current book, live or sample.
    /// </summary>
    List<SalesRowData> rows = [];
    IReadOnlyList<SalesRow> visible = [];
    List<SalesListView> views = [];

    /// <summary>
    /// Passes null so the control keeps the resources it builds itself.
    /// </summary>
    public SalesView() : this(null){}
    internal SalesView(ResourceDictionary? resources)
    {
        // A supplied dictionary is set before InitializeComponent, so the elements created there
        // can find their resources in it.
        if (resources is not null)
        {
            Resources = resources;
        }

        InitializeComponent();
        Composer.Attach(FormCard, WriteResult, FormSubmit, FormCancel, "Sell");
        SortBox.ItemsSource = SortOrders;
        SortBox.SelectedIndex = 0;
        // Theme.Changed is unhooked on Unloaded so that a view that has left the tree does not
        // keep re-rendering.
        Theme.Changed += OnThemeChanged;
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
    }

    /// <summary>
    /// Stores the tenant and derives its sample book, but puts the sample on screen only while no
    /// live reader is bound, so live data is not replaced.
    /// </summary>
    public void Show(TenantSnapshot tenant)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        snapshot = tenant;
        sample = SampleSales.Derive(tenant);
        if (!live)
        {
            ShowSample();
        }
    }

    /// <summary>
    /// Everything needs "sales.read"; without it every reader and the scope are dropped. The
    /// masters, ledger and inventory readers each also need their own read permission. Nothing is
    /// reloaded when the same reader instance, subject and legal entity come back.
    /// </summary>
    public void Bind(ISalesReader? source, IMastersReader? catalog, ILedgerReader? accounts,
        IInventoryReader? stores, Principal signedIn, LegalEntity? scope)
    {
        ArgumentNullException.ThrowIfNull(signedIn);
        var authority = signedIn.Can("sales.read");
        source = authority ? source : null;
        catalog = authority && signedIn.Can("masters.read") ? catalog : null;
        accounts = authority && signedIn.Can("ledger.read") ? accounts : null;
        stores = authority && signedIn.Can("inventory.read") ? stores : null;
        scope = authority ? scope : null;
        // For example, the same reader and subject with the scope switched from one legal entity
        // to another makes this true, and a full reload follows below.
        var changed = !ReferenceEquals(reader, source) ||
                      boundSubject != signedIn.SubjectId ||
                      entity?.LegalEntityId != scope?.LegalEntityId;
        var actionChanged = canSell != signedIn.Can("sales.write") ||
                            canReceive != signedIn.Can("ledger.settle") ||
                            canDispatch != (signedIn.Can("sales.write") &&
                                            signedIn.Can("inventory.write"));
        var referenceChanged = !ReferenceEquals(masters, catalog) ||
                               !ReferenceEquals(ledger, accounts) ||
                               !ReferenceEquals(stock, stores) ||
                               actionChanged;
        reader = source;
        boundSubject = signedIn.SubjectId;
        masters = catalog;
        ledger = accounts;
        stock = stores;
        entity = scope;
        canSell = authority && signedIn.Can("sales.write");
        canDispatch = canSell && signedIn.Can("inventory.write");
        canReceive = authority && signedIn.Can("ledger.settle");
        canViewFinance = authority && signedIn.Can("ledger.read");
        // The binding is the same, but the reference readers or the allowed actions differ, so
        // cached pick lists and any open form are discarded without reloading the book.
        if (!changed && referenceChanged) { ForgetReferences(); CloseForm(); }
        // With no reader, both generations are bumped so any load or detail fetch still in flight
        // drops its result. The sample is shown only if reading is allowed and a snapshot exists;
        // otherwise the empty state is drawn.
        if (source is null)
        {
            live = false;
            loadGeneration++;
            detailGeneration++;
            failure = null;
            book = null;
            settings = null;
            rows = [];
            readAt = null;
            loading = false;
            ForgetReferences();
            CloseForm();
            if (authority && snapshot is not null)
            {
                ShowSample();
            }
            else
            {
                RenderAll();
            }

            return;
        }

        live = true;
        // The same binding keeps the loaded book and rows and redraws only actions and state.
        if (!changed)
        {
            RenderActions();
            RenderState();
            return;
        }

        // The generation bump makes any earlier load still running discard its answer. The cleared
        // view is drawn first, and a load starts only when a legal entity is in scope.
        loadGeneration++;
        book = null;
        settings = null;
        rows = [];
        failure = null;
        readAt = null;
        ForgetReferences();
        CloseForm();
        RenderAll();
        if (scope is not null)
        {
            Load();
        }
    }

    void ShowSample()
    {
        // Both the snapshot and its derived sample must exist, because Show sets them together.
        if (snapshot is null || sample is null)
        {
            return;
        }

        asAt = snapshot.AsAt;
        book = sample.Book;
        rows = BuildRows(sample.Book, asAt);
        RenderAll();
    }

    async void Load()
    {
        // Load() runs as a fire-and-forget after a save or a deactivation, and
        // any of those can unbind the entity while the round trip is still
        // running. Once unbound the tenant isn't ours to read, so a page load
        // that finishes later must not put its result on the screen or clear
        // the spinner of whatever the user moved on to.
        if (reader is not { } source || entity is not { } scope)
        {
            return;
        }

        // Captured so the result can be checked against later Bind or Load calls, which increment
        // the same counter.
        var generation = ++loadGeneration;
        // Nothing ever cancels this token; a stale answer is caught by the generation check
        // instead.
        var token = CancellationToken.None;

        loading = true;
        RenderState();
        try
        {
            // The workbench is assembled in parallel so no widget can hide behind another's slow answer.
            var summaryTask = source.SummarizeAsync(scope.LegalEntityId, token);
            var ordersTask = source.ListOrdersAsync(scope.LegalEntityId, null, null, token);
            var invoicesTask = source.ListInvoicesAsync(scope.LegalEntityId, null, false, token);
            var receiptsTask = source.ListReceiptsAsync(scope.LegalEntityId, null, token);
            var returnsTask = source.ListReturnsAsync(scope.LegalEntityId, null, token);
            var customersTask = source.ListCustomersAsync(scope.LegalEntityId, token);
            var settingsTask = source.GetSettingsAsync(scope.LegalEntityId, token);
            await Task.WhenAll(summaryTask, ordersTask, invoicesTask, receiptsTask, returnsTask, customersTask, settingsTask);
            // A save or a deactivation that landed meanwhile has bumped the generation; drop this answer rather than
            // overwrite what that pass put up.
            if (generation != loadGeneration)
            {
                return;
            }

            var summary = await summaryTask;
            // A failed summary puts its failure on screen and leaves the book and rows as they
            // were.
            if (!summary.Ok)
            {
                failure = summary.Failure;
                loading = false;
                RenderAll();
                return;
            }

            var orders = await ordersTask;
            var invoices = await invoicesTask;
            var receipts = await receiptsTask;
            var returns = await returnsTask;
            var customers = await customersTask;
            var settings = await settingsTask;
            // The first failure among the lists, in this order, is reported, yet the book is still
            // built with empty lists in place of the failed ones. A settings failure only leaves
            // settings null and is not reported.
            failure = orders.Failure ?? invoices.Failure ?? receipts.Failure ?? returns.Failure ?? customers.Failure;
            this.settings = settings.Ok ? settings.Value : null;
            asAt = DateOnly.FromDateTime(DateTime.Today);
            book = new SalesBook(summary.Value,
                orders.Value ?? [],
                invoices.Value ?? [],
                receipts.Value ?? [],
                returns.Value ?? [],
                customers.Value ?? []);
            rows = BuildRows(book, asAt);
            readAt = DateTimeOffset.Now;
            loading = false;
            RenderAll();
            // A selection requested before the data arrived is opened once rows exist, and it is
            // cleared first so it opens only once.
            if (selectAfterLoad is { } landed)
            {
                selectAfterLoad = null;
                Open(landed.Kind, landed.Id);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The workbench rows over the loaded book: orders and quotations, invoices, receipts and returns.
    /// </summary>
    static List<SalesRowData> BuildRows(SalesBook book, DateOnly asAt)
    {
        // Invoices due from asAt through seven days later count as due soon; for asAt 10 Mar that
        // runs through 17 Mar inclusive.
        var upcomingTo = asAt.AddDays(7);
        var result = new List<SalesRowData>();
        foreach (var order in book.Orders)
        {
            bool quote = order.State is "quoted";
            // Only open and partly invoiced orders are marked actionable; quotations are not.
            bool actionable = order.State is "open" or "partly_invoiced";
            var date = order.ExpectedOn is { } expected ? $"{(quote ? "valid to" : "wanted by")} {expected:dd MMM}" : (quote ? "quoted" : "no date given");
            // Checked arithmetic makes an overflow throw rather than wrap to a wrong amount; for
            // example, a total of 50000 with 20000 invoiced leaves 30000 to invoice.
            var pending = checked(order.TotalMinor - order.InvoicedMinor);
            var meta = actionable && order.InvoicedMinor > 0
                ? $"{SalesWords.Rupees(pending)} still to invoice"
                : order.LineCount == 1 ? "1 line, before GST" : $"{order.LineCount} lines, before GST";
            // Any state not listed, for instance a cancelled one, falls to the muted tone.
            var tone = order.State switch
            {
                "quoted" => "accent",
                "open" => "warn",
                "partly_invoiced" => "warn",
                "invoiced" => "ok",
                _ => "muted"
            };
            // The final argument is the text the row is searched by, made of the number and the
            // customer name, or the customer code when there is no name.
            result.Add(new SalesRowData(quote ? "quotation" : "order", order.OrderId, order.Number, order.CustomerId,
                order.CustomerName ?? order.CustomerCode, order.OrderedOn, date, order.TotalMinor, meta,
                SalesWords.OrderState(order.State), tone, actionable, false, false, false,
                $"{order.Number} {order.CustomerName ?? order.CustomerCode}"));
        }

        foreach (var invoice in book.Invoices)
        {
            var outstanding = invoice.OutstandingMinor > 0;
            // Overdue means strictly before asAt. With asAt 10 Mar, a due date of 9 Mar is
            // overdue, 17 Mar is due soon, and 18 Mar falls to Unpaid or Part paid.
            var isOverdue = outstanding && invoice.DueOn < asAt;
            var isUpcoming = outstanding && !isOverdue && invoice.DueOn <= upcomingTo;
            var date = outstanding ? (isOverdue ? $"was due {invoice.DueOn:dd MMM}" : $"due {invoice.DueOn:dd MMM}") : "settled";
            var meta = outstanding
                ? (invoice.SettledMinor > 0 ? $"{SalesWords.Rupees(invoice.OutstandingMinor)} still owed" : $"incl. {SalesWords.Rupees(invoice.TaxMinor)} GST")
                : "paid in full";
            // The arms are tried in order: settled invoices first, then overdue ahead of due soon,
            // then Unpaid when nothing is settled, else Part paid.
            var (state, tone) = (outstanding, isOverdue, isUpcoming) switch
            {
                (false, _, _) => ("Paid", "ok"),
                (true, true, _) => ("Overdue", "crit"),
                (true, _, true) => ("Due soon", "warn"),
                _ when invoice.SettledMinor <= 0 => ("Unpaid", "accent"),
                _ => ("Part paid", "accent")
            };
            result.Add(new SalesRowData("invoice", invoice.InvoiceId, invoice.Number, invoice.CustomerId,
                invoice.CustomerName ?? invoice.CustomerCode, invoice.InvoiceDate, date, invoice.TotalMinor, meta,
                state, tone, false, outstanding, isOverdue, isUpcoming,
                $"{invoice.Number} {invoice.CustomerName ?? invoice.CustomerCode} {invoice.OrderNumber ?? string.Empty}"));
        }

        foreach (var receipt in book.Receipts)
        {
            // The part of the receipt not allocated to invoices; when it is positive it replaces
            // the mode label in the meta text.
            var onAccount = checked(receipt.AmountMinor - receipt.AllocatedMinor);
            result.Add(new SalesRowData("receipt", receipt.ReceiptId, receipt.Number, receipt.CustomerId,
                receipt.CustomerName ?? receipt.CustomerCode, receipt.ReceivedOn,
                receipt.Reference ?? SalesWords.ModeLabel(receipt.Mode), receipt.AmountMinor,
                onAccount > 0 ? $"{SalesWords.Rupees(onAccount)} on account" : SalesWords.ModeLabel(receipt.Mode),
                "Received", "ok", false, false, false, false,
                $"{receipt.Number} {receipt.CustomerName ?? receipt.CustomerCode} {receipt.Reference ?? string.Empty}"));
        }

        foreach (var note in book.Returns)
        {
            // Draft and approval states are grouped into three labels, and null means no credit
            // note exists. Any other state gets its ledger label with the accent tone.
            var (state, tone) = note.NoteState switch
            {
                "awaiting_approval" or "draft" => ("Note to approve", "warn"),
                "approved" or "posted" => ("Note posted", "ok"),
                "cancelled" or "rejected" => ("Note not posted", "muted"),
                null => ("No note", "muted"),
                _ => (LedgerLabels.DraftState(note.NoteState!), "accent")
            };
            result.Add(new SalesRowData("return", note.ReturnId, note.Number, note.CustomerId,
                note.CustomerName ?? note.CustomerCode, note.ReturnedOn, $"against {note.InvoiceNumber}",
                note.ValueMinor, note.Reason, state, tone, false, false, false, false,
                $"{note.Number} {note.CustomerName ?? note.CustomerCode} {note.InvoiceNumber}"));
        }

        return result;
    }

    void OnThemeChanged(object? sender, EventArgs e) => RenderAll();

    /// <summary>
    /// The full redraw used after data, binding or theme changes; the actions are redrawn after the
    /// filtered list.
    /// </summary>
    void RenderAll()
    {
        BuildViews();
        RenderInsight();
        RenderState();
        ApplyFilter();
        RenderActions();
    }
}
