/*
 * Drives the purchases screen through its lifecycle. Show derives sample books from a tenant
 * snapshot. Bind applies the signed-in principal's rights to decide which readers stay. Load
 * fetches the live purchase lists in parallel and rebuilds the rows. A load generation counter
 * makes a superseded load return without touching state. TryCollectLines turns the entry form's
 * line drafts into validated lines, and Recorded reloads the view and queues the saved document to
 * open. Static helpers parse dates, rupee amounts into paise, and multi-line text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class PurchasesView
{
    private readonly ObservableCollection<LineDraft> lineDrafts = [];
    private readonly Dictionary<LineDraft, int> serialModelReads = [];
    private readonly Dictionary<Guid, GoodsReceiptDetail> receiptCache = [];
    private List<SupplierChoice> suppliers = [];
    private List<ItemChoice> items = [];
    private List<StoreChoice> stores = [];
    private List<AccountChoice> accounts = [];
    private List<DocumentCheck> checks = [];
    private List<ReturnLineDraft> returnLines = [];
    private readonly Dictionary<Guid, Domain.Masters.Party> supplierCache = [];
    private readonly Dictionary<Guid, PurchaseOrderDetail> orderCache = [];
    private string orderTermsText = string.Empty;
    /// <summary>
    /// Defaults to today; sample mode replaces it with the snapshot's date and each live load
    /// resets it to today.
    /// </summary>
    private DateOnly asAt = DateOnly.FromDateTime(DateTime.Today);
    private List<PurchaseRowData> rows = [];
    private IReadOnlyList<PurchaseRow> visible = [];
    private List<PurchaseView> views = [];

    public PurchasesView()
        : this(null)
    {
    }

    /// <summary>
    /// A null dictionary keeps the default resources; a supplied one is set before
    /// InitializeComponent so that resource lookups during initialization resolve against it.
    /// </summary>
    internal PurchasesView(ResourceDictionary? resources)
    {
        if (resources is not null)
        {
            Resources = resources;
        }

        InitializeComponent();
        Composer.Attach(FormCard, WriteResult, FormSubmit, FormCancel, "Buy");
        SortBox.ItemsSource = SortOrders;
        SortBox.SelectedIndex = 0;
        TaxInput.ItemsSource = TaxChoices;
        // TextChanged and SelectionChanged bubble up from every line editor inside LinesHost, so
        // these two handlers refresh the preview for any row without subscribing to each row.
        LinesHost.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler((_, _) => RenderOrderPreview()));
        LinesHost.AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler((_, _) => RenderOrderPreview()));
        StoreInput.SelectionChanged += (_, _) => RenderOrderPreview();
        Theme.Changed += OnThemeChanged;
        // Detaching on Unloaded stops theme changes from reaching this view once it leaves the
        // tree.
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
    }

    /// <summary>
    /// The sample is derived even while live, so that Bind can fall back to it after a live reader
    /// is removed.
    /// </summary>
    public void Show(TenantSnapshot tenant)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        snapshot = tenant;
        sample = SamplePurchases.Derive(tenant, 36);
        if (!live)
        {
            ShowSample();
        }
    }

    public void Bind(IPurchaseReader? source, IMastersReader? catalog, ILedgerReader? accounts, Principal signedIn, LegalEntity? scope)
    {
        ArgumentNullException.ThrowIfNull(signedIn);
        // Without purchase.read every reader and the scope become null, so the view falls back to
        // sample or empty; the catalog and ledger readers also need their own read right.
        var allowed = signedIn.Can("purchase.read");
        source = allowed ? source : null;
        catalog = allowed && signedIn.Can("masters.read") ? catalog : null;
        accounts = allowed && signedIn.Can("ledger.read") ? accounts : null;
        scope = allowed ? scope : null;
        // Compared against the previous binding before the fields below are overwritten. For
        // example, the same reader and subject with a different legal entity gives true and a full
        // reload.
        var scopeChanged = reader != source || boundSubject != signedIn.SubjectId || entity?.LegalEntityId != scope?.LegalEntityId;
        var rights = canBuy != signedIn.Can("purchase.write")
            || canReceive != signedIn.Can("inventory.write")
            || canPay != signedIn.Can("ledger.settle");
        // Also captured before canBuy, canReceive and canPay are updated, so a change in any write
        // right counts as a reference change.
        var references = !ReferenceEquals(masters, catalog) || !ReferenceEquals(ledger, accounts) || rights;
        reader = source;
        boundSubject = signedIn.SubjectId;
        masters = catalog;
        ledger = accounts;
        entity = scope;
        canBuy = allowed && signedIn.Can("purchase.write");
        canReceive = allowed && signedIn.Can("inventory.write");
        canPay = allowed && signedIn.Can("ledger.settle");
        canViewFinance = allowed && signedIn.Can("ledger.read");
        // Same scope but new references or rights: cached reference lists and any open form are
        // dropped without reloading purchases. A scope change does the same further down, together
        // with a reload.
        if (!scopeChanged && references)
        {
            ForgetReferences();
            CloseForm();
        }

        // With no reader, both generations are bumped so that any load or detail result still in
        // flight is ignored when it arrives.
        if (source is null)
        {
            live = false;
            loadGeneration++;
            detailGeneration++;
            failure = null;
            book = null;
            settings = null;
            rows = [];
            detail = null;
            readAt = null;
            loading = false;
            ForgetReferences();
            CloseForm();
            if (allowed && snapshot is not null)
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
        // Same scope with a reader: loaded rows are kept, and only the actions and state are
        // redrawn to reflect new rights.
        if (!scopeChanged)
        {
            RenderActions();
            RenderState();
            return;
        }

        // Invalidates any in-flight load even when the scope is null and no new load starts.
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

    private void ShowSample()
    {
        if (snapshot is not { } source || sample is not { } books)
        {
            return;
        }

        // Sample rows are built as of the snapshot's date rather than today.
        asAt = source.AsAt;
        book = books.Book;
        rows = BuildRows(books.Book, asAt);
        RenderAll();
    }

    private async void Load()
    {
        if (reader is not { } source || entity is not { } scope)
        {
            return;
        }

        // The eight reads start together and are awaited together. The captured generation lets a
        // later Load or Bind supersede this one.
        var generation = ++loadGeneration;
        var ct = CancellationToken.None;
        loading = true;
        RenderState();
        try
        {
            var id = scope.LegalEntityId;
            var summaryTask = source.SummarizeAsync(id, ct);
            var ordersTask = source.ListOrdersAsync(id, cancellationToken: ct);
            var receiptsTask = source.ListReceiptsAsync(id, cancellationToken: ct);
            var billsTask = source.ListBillsAsync(id, cancellationToken: ct);
            var paymentsTask = source.ListPaymentsAsync(id, cancellationToken: ct);
            var returnsTask = source.ListReturnsAsync(id, cancellationToken: ct);
            var suppliersTask = source.ListSuppliersAsync(id, ct);
            var settingsTask = source.GetSettingsAsync(id, ct);
            await Task.WhenAll(summaryTask, ordersTask, receiptsTask, billsTask, paymentsTask, returnsTask, suppliersTask, settingsTask);
            if (generation != loadGeneration)
            {
                return;
            }

            var summary = await summaryTask;
            // A failed summary ends the load with its failure, and none of the list results are
            // used.
            if (!summary.Ok)
            {
                failure = summary.Failure;
                loading = false;
                RenderAll();
                return;
            }

            var ordersResult = await ordersTask;
            var receiptsResult = await receiptsTask;
            var billsResult = await billsTask;
            var paymentsResult = await paymentsTask;
            var returnsResult = await returnsTask;
            var suppliersResult = await suppliersTask;
            var settingsResult = await settingsTask;
            // The first failure in this order is reported, yet the book is still built with empty
            // lists in place of failed ones. A settings failure is not reported; settings just
            // becomes null.
            failure = ordersResult.Failure ?? receiptsResult.Failure ?? billsResult.Failure ?? paymentsResult.Failure ?? returnsResult.Failure ?? suppliersResult.Failure;
            settings = settingsResult.Ok ? settingsResult.Value : null;
            asAt = DateOnly.FromDateTime(DateTime.Today);
            book = new PurchaseBook(summary.Value, ordersResult.Value ?? [], receiptsResult.Value ?? [], billsResult.Value ?? [], paymentsResult.Value ?? [], returnsResult.Value ?? [], suppliersResult.Value ?? []);
            rows = BuildRows(book, asAt);
            readAt = DateTimeOffset.Now;
            loading = false;
            RenderAll();
            // Set by Recorded; it is cleared before opening so that a later reload does not reopen
            // the same document.
            if (selectAfterLoad is { } request)
            {
                selectAfterLoad = null;
                Open(request.Item1, request.Item2);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Stops at the first bad line with a user-facing problem. Fully blank lines are skipped, and
    /// if every line is blank it fails as an empty list would. A null rate means the order supplies
    /// it, which is allowed only when againstOrder is true.
    /// </summary>
    private bool TryCollectLines(bool againstOrder, out List<(LineDraft Draft, ItemChoice Item, decimal Quantity, decimal? Rate, string? Lot, List<string> Serials)> lines, out string? problem)
    {
        lines = [];
        problem = null;
        if (lineDrafts.Count == 0)
        {
            problem = "Add at least one line.";
            return false;
        }

        foreach (var draft in lineDrafts)
        {
            if (draft.Item is null && draft.Quantity.Trim().Length == 0 && draft.Rate.Trim().Length == 0)
            {
                continue;
            }

            if (draft.Item is not { } item)
            {
                problem = "Choose the item on every line.";
                return false;
            }

            // Serials are read only for serial-tracked lines whose serials are typed rather than
            // generated.
            var serials = draft.Tracked && draft.TrackingMode == "serial" && !draft.GenerateSerials ? Lines(draft.Serials) : null;
            decimal quantity;
            // Three typed serials with a blank quantity give a quantity of 3. A typed quantity is
            // used as given and is not checked against the serial count here.
            if (serials is { Count: > 0 } && draft.Quantity.Trim().Length == 0)
            {
                quantity = serials.Count;
            }
            else if (!decimal.TryParse(draft.Quantity, NumberStyles.Number, CultureInfo.CurrentCulture, out quantity) || quantity <= 0)
            {
                problem = $"Enter the quantity of {item.Name}, in {item.Unit}.";
                return false;
            }

            decimal? rateAmount = null;
            // Quantity is already positive here, so generation needs a chosen model and a whole
            // number up to 10000; 2.5 fails.
            if (draft.GenerateSerials && (draft.SerialModel is null || quantity != decimal.Truncate(quantity) || quantity > 10000))
            {
                problem = draft.SerialModel is null ? "Choose the battery's OEM model. Add its brand and model in Master data if they are missing." : "Generate serials for 1 to 10,000 whole batteries per line.";
                return false;
            }

            if (draft.Rate.Trim().Length > 0)
            {
                // Negative amounts parse successfully in TryRupees, so they are refused here.
                // Blank rates never reach this check.
                if (!TryRupees(draft.Rate, out var paise) || paise < 0)
                {
                    problem = $"Enter the rate of {item.Name} in rupees per {item.Unit}, or leave it blank when the order gives it.";
                    return false;
                }

                rateAmount = paise;
            }
            else if (!againstOrder)
            {
                problem = $"Enter the rate of {item.Name} in rupees per {item.Unit}.";
                return false;
            }

            // A lot is kept only for lot or serial tracking and only when it is not blank.
            var lot = draft.TrackingMode is "lot" or "serial" && draft.Lot.Trim().Length > 0 ? draft.Lot.Trim() : null;
            lines.Add((draft, item, quantity, rateAmount, lot, serials));
        }

        if (lines.Count == 0)
        {
            problem = "Add at least one line.";
            return false;
        }

        return true;
    }

    private void Refused(CellFailure problem)
    {
        ShowWriteResult(PurchaseWords.Describe(problem), true, problem.Code);
        // The extra hint appears only to users who can buy, since only they can set the accounts.
        if (problem.Code == "purchase_accounts_unset" && canBuy)
        {
            ActionNote.Text = "Use \"Where purchases post\" above to set the accounts, then record the bill again.";
        }
    }

    /// <summary>
    /// Clears the pending item, store and form target so that the next form starts fresh, then
    /// reloads and queues the recorded document for opening.
    /// </summary>
    private void Recorded(string sentence, string kind, Guid id)
    {
        ShowWriteResult(sentence, false);
        CloseForm();
        pendingItem = null;
        pendingStore = null;
        formTarget = null;
        selectAfterLoad = (kind, id);
        Load();
    }

    private static string Day(DateOnly date)
    {
        // The month abbreviation follows the current culture.
        return date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture);
    }

    private static bool TryDate(string text, out DateOnly date)
    {
        var value = text.Trim();
        // Exact formats are tried first in the current culture, then in the invariant culture,
        // before a loose parse in the current culture.
        if (DateOnly.TryParseExact(value, DateFormats, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
            || DateOnly.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
            || DateOnly.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
        {
            return true;
        }

        // Resets the out value so that a failed parse always yields default.
        date = default;
        return false;
    }

    private static bool TryRupees(string text, out long paise)
    {
        // Strips the rupee sign and "Rs" in any case, then parses with group separators and an
        // optional sign in the current culture.
        if (decimal.TryParse(text.Replace("₹", string.Empty, StringComparison.Ordinal).Replace("Rs", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var rupees))
        {
            // Rounds half away from zero. With a dot as the decimal separator, "Rs 12.345" gives
            // 1234.5 and then 1235 paise.
            paise = (long)decimal.Round(rupees * 100m, 0, MidpointRounding.AwayFromZero);
            return true;
        }

        paise = 0;
        return false;
    }

    private static List<string> Lines(string text)
    {
        // CR and LF both split, so a CRLF pair leaves an empty entry that is removed. "
        // A1\r\n\r\nB2 " gives A1 and B2.
        return [.. text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
    }
}
