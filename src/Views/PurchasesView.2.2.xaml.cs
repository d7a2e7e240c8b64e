/*
 * Shows a purchases register that switches between sample data derived from a tenant snapshot and
 * live data read through a bound purchase reader. Show records the snapshot and its sample but
 * renders the sample only while no reader is bound. Bind swaps the readers and recomputes
 * permissions. When the reader or legal entity changed, it also clears the loaded book and starts
 * Load. Load runs eight reads in parallel and keeps the results only if loadGeneration still
 * matches, so only the latest bind or load writes rows.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Purchases register: defaults to sample data until a tenant is bound.</summary>
public partial class PurchasesView : UserControl
{
    private readonly ObservableCollection<LineDraft> lineDrafts = [];
    private readonly Dictionary<Guid, GoodsReceiptDetail> receiptCache = [];
    private List<SupplierChoice> suppliers = [];
    private List<ItemChoice> items = [];
    private List<StoreChoice> stores = [];
    private List<AccountChoice> accounts = [];
    private List<DocumentCheck> checks = [];
    private List<ReturnLineDraft> returnLines = [];
    private readonly Dictionary<Guid, Party> supplierCache = [];
    private readonly Dictionary<Guid, PurchaseOrderDetail> orderCache = [];
    private string orderTermsText = string.Empty;
    /// <summary>
    /// Starts at today; ShowSample replaces it with the snapshot's AsAt, and Load resets it to
    /// today.
    /// </summary>
    private DateOnly asAt = DateOnly.FromDateTime(DateTime.Today);
    private List<PurchaseRowData> rows = [];
    private IReadOnlyList<PurchaseRow> visible = [];
    private List<PurchaseView> views = [];

    public PurchasesView()
    {
        InitializeComponent();
        Composer.Attach(FormCard, WriteResult, FormSubmit, FormCancel, "Buy");
        SortBox.ItemsSource = SortOrders;
        SortBox.SelectedIndex = 0;
        TaxInput.ItemsSource = TaxChoices;
        // Text edits bubble up from any line editor inside LinesHost as routed events, so one
        // handler refreshes the preview for every line, including lines added later.
        LinesHost.AddHandler(
            TextBoxBase.TextChangedEvent,
            new RoutedEventHandler((_, _) => RenderOrderPreview()));
        LinesHost.AddHandler(
            Selector.SelectionChangedEvent,
            new RoutedEventHandler((_, _) => RenderOrderPreview()));
        StoreInput.SelectionChanged += (_, _) => RenderOrderPreview();
        Theme.Changed += OnThemeChanged;
        // Detaches the theme handler when the view unloads, since the constructor subscribes only
        // once.
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
    }

    public void Show(TenantSnapshot tenant)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        snapshot = tenant;
        // The sample is re-derived on every call, but live rows are left untouched while a reader
        // is bound.
        sample = SamplePurchases.Derive(tenant);
        if (!live) ShowSample();
    }

    public void Bind(
        IPurchaseReader? source,
        IMastersReader? catalog,
        ILedgerReader? accounts,
        Principal signedIn,
        LegalEntity? scope)
    {
        ArgumentNullException.ThrowIfNull(signedIn);
        // Two null scopes compare equal. Rebinding the same reader instance to the same entity id
        // therefore counts as unmoved and keeps the loaded rows.
        var moved = !ReferenceEquals(reader, source) || entity?.LegalEntityId != scope?.LegalEntityId;
        reader = source;
        masters = catalog;
        ledger = accounts;
        entity = scope;
        // Permissions are recomputed on every bind, moved or not.
        canBuy = signedIn.Can("purchase.write");
        canReceive = signedIn.Can("inventory.write");
        canPay = signedIn.Can("ledger.settle");
        if (source is null)
        {
            live = false;
            // Bumping the generation makes any Load still awaiting discard its results instead of
            // overwriting the sample.
            loadGeneration++;
            failure = null;
            CloseForm();
            if (snapshot is not null) ShowSample();
            return;
        }
        live = true;
        if (!moved)
        {
            // Only the actions and state are redrawn, so changed permissions show without a
            // reload.
            RenderActions();
            RenderState();
            return;
        }
        // Invalidate anything already in flight; the previous tenant's books must not land.
        loadGeneration++;
        book = null;
        settings = null;
        rows = [];
        failure = null;
        readAt = null;
        ForgetReferences();
        CloseForm();
        RenderAll();
        // Without a legal entity nothing is read, and the cleared view stays empty.
        if (scope is not null) Load();
    }

    private void ShowSample()
    {
        // Needs both Show's snapshot and its derived sample; before Show this does nothing.
        if (snapshot is not { } tenant || sample is not { } derived) return;
        asAt = tenant.AsAt;
        book = derived.Book;
        rows = BuildRows(derived.Book, asAt);
        RenderAll();
    }

    private async void Load()
    {
        var source = reader;
        if (source is null || entity is not { } legalEntity) return;
        var generation = ++loadGeneration;
        // Nothing cancels these reads; stale results are dropped by the generation check instead.
        var ct = CancellationToken.None;
        loading = true;
        RenderState();
        try
        {
            var summaryTask = source.SummarizeAsync(legalEntity.LegalEntityId, ct);
            var ordersTask = source.ListOrdersAsync(legalEntity.LegalEntityId, ct: ct);
            var receiptsTask = source.ListReceiptsAsync(legalEntity.LegalEntityId, ct: ct);
            var billsTask = source.ListBillsAsync(legalEntity.LegalEntityId, ct: ct);
            var paymentsTask = source.ListPaymentsAsync(legalEntity.LegalEntityId, ct: ct);
            var returnsTask = source.ListReturnsAsync(legalEntity.LegalEntityId, ct: ct);
            var suppliersTask = source.ListSuppliersAsync(legalEntity.LegalEntityId, ct);
            var settingsTask = source.GetSettingsAsync(legalEntity.LegalEntityId, ct);
            await Task.WhenAll(
                summaryTask, ordersTask, receiptsTask, billsTask,
                paymentsTask, returnsTask, suppliersTask, settingsTask);
            // Another Bind or Load incremented the counter while these reads ran, so this result
            // is abandoned.
            if (generation != loadGeneration) return;
            var summary = await summaryTask;
            // A failed summary aborts the whole load, and the other results are ignored.
            if (!summary.Ok)
            {
                failure = summary.Failure;
                loading = false;
                RenderAll();
                return;
            }
            var orders = await ordersTask;
            var receipts = await receiptsTask;
            var bills = await billsTask;
            var payments = await paymentsTask;
            var returns = await returnsTask;
            var suppliers = await suppliersTask;
            var s = await settingsTask;
            // Records the first list failure in this order, yet the book is still built, with
            // empty lists standing in for missing values.
            failure = orders.Failure ?? receipts.Failure ?? bills.Failure
                      ?? payments.Failure ?? returns.Failure ?? suppliers.Failure;
            // A failed settings read is not reported; settings simply become null.
            settings = s.Ok ? s.Value : null;
            asAt = DateOnly.FromDateTime(DateTime.Today);
            book = new PurchaseBook(
                summary.Value,
                orders.Value ?? [],
                receipts.Value ?? [],
                bills.Value ?? [],
                payments.Value ?? [],
                returns.Value ?? [],
                suppliers.Value ?? []);
            rows = BuildRows(book, asAt);
            readAt = DateTimeOffset.Now;
            loading = false;
            RenderAll();
            // A selection requested before the data arrived is opened once the rows are rendered,
            // and only once.
            if (selectAfterLoad is { } want)
            {
                selectAfterLoad = null;
                Open(want.Item1, want.Item2);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
