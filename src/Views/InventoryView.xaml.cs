/*
 * Renders a stock register from either a sample tenant snapshot or live inventory and masters
 * readers. Show keeps the snapshot and renders sample lines only while no live source is bound.
 * Bind filters the readers and entity through the signed-in principal's grants, clears state when
 * the source or entity changes, and then starts Load. Load fires several reads concurrently and
 * uses loadGeneration to drop replies that arrive after a newer bind or load. Load then replaces
 * lines, stores and the monthly movement count before re-rendering.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchases;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>The stock register. One line per inventory item.</summary>
public partial class InventoryView : UserControl
{
    /// <summary>
    /// Write access is always required. Purchase read access is also required, but only when
    /// something has subscribed to ReceiveRequested. For example, write access with a subscriber
    /// and no purchase access gives false; with no subscriber it gives true.
    /// </summary>
    private bool CanReceiveStock => canWrite && (ReceiveRequested == null || canViewPurchases);

    public event EventHandler<ReceiveGoodsRequestedEventArgs>? ReceiveRequested;
    /// <summary>
    /// Passing null keeps the resources declared in XAML instead of replacing them.
    /// </summary>
    public InventoryView() : this(null) { }

    private const string AllGlyph = "\uE71D";
    private const string CellGlyph = "\uE859";
    private const string BmsGlyph = "\uE770";
    private const string ComponentGlyph = "\uE7B8";
    private const string PackGlyph = "\uE8F1";
    private const string ConsumableGlyph = "\uE8EC";
    private const string ShortGlyph = "\uE7BA";
    private const string EmptyGlyph = "\uE894";
    private const string QuarantineGlyph = "\uE72E";

    /// <summary>
    /// Feeds SortBox; the constructor selects index 0.
    /// </summary>
    private static readonly string[] SortOrders = ["Name", "Code", "Value", "Needs reorder"];

    /// <summary>
    /// Each entry holds a key, a display label and a description, and both status pickers share
    /// this array.
    /// </summary>
    private static readonly StatusChoice[] Statuses =
    [
        new("available", "Available", "The stock that is stock."),
        new("on_hold", "On hold", "On the shelf, but not free to go out."),
        new("rejected", "Quarantined", "Blocked pending a decision."),
    ];

    private TenantSnapshot? snapshot;
    private IInventoryReader? reader;
    private IMastersReader? masters;
    private LegalEntity? entity;
    private bool canWrite;
    private bool canAdjust;
    private bool canViewPurchases;
    private bool live;
    private int movementsThisMonth;
    private CellFailure? failure;
    /// <summary>
    /// ShowSample replaces this with the snapshot's date, and Load resets it to today.
    /// </summary>
    private DateOnly asAt = DateOnly.FromDateTime(DateTime.Today);
    private DateTimeOffset? readAt;
    private List<StockLineData> lines = [];
    private IReadOnlyList<StockLine> visible = [];
    private List<StockView> views = [];
    private List<StoreChoice> stores = [];
    private bool loading;
    /// <summary>
    /// Bumped whenever a load starts or the source is cleared. Load compares its captured value
    /// after awaiting so that results for an older scope are discarded.
    /// </summary>
    private int loadGeneration;

    private readonly StockMovementAttempt movementAttempt = new();
    private StockForm? form;
    private bool writeBusy;
    private Guid? resultItemId;
    private Guid? formItemId;
    private FrameworkElement? movementsAnchor;

    internal InventoryView(ResourceDictionary? resources)
    {
        // Set before InitializeComponent so that lookups made while the markup loads resolve
        // against the supplied dictionary.
        if (resources != null) Resources = resources;
        InitializeComponent();
        Composer.Attach(FormCard, WriteResult, FormSubmit, FormCancel, "Stock");

        SortBox.ItemsSource = SortOrders;
        SortBox.SelectedIndex = 0;
        FromStatusInput.ItemsSource = Statuses;
        ToStatusInput.ItemsSource = Statuses;

        Theme.Changed += OnThemeChanged;
        // The handler is detached on Unloaded so it does not keep running for a view that has left
        // the tree.
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
    }

    public void Show(TenantSnapshot tenant)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        snapshot = tenant;
        // A live binding takes precedence, but the snapshot is still stored so Bind can fall back
        // to it when the source is later removed.
        if (!live) ShowSample();
    }

    public void Bind(IInventoryReader? source, IMastersReader? catalog, Principal signedIn, LegalEntity? entity)
    {
        ArgumentNullException.ThrowIfNull(signedIn);
        var auth = signedIn.Can("inventory.read");
        // Without inventory.read, the source, catalog and entity are all nulled, which sends the
        // view down the cleared path below. The catalog additionally needs masters.read.
        source = auth ? source : null;
        catalog = auth && signedIn.Can("masters.read") ? catalog : null;
        entity = auth ? entity : null;
        // This is computed before the fields are overwritten. Two null entities count as the same
        // scope, so only a change of reader instance or entity id triggers a reload.
        var switchScope = !ReferenceEquals(reader, source) || this.entity?.LegalEntityId != entity?.LegalEntityId;
        // This compares the old flags with the raw grants. Any difference closes an open form so
        // it cannot submit under permissions that are no longer held.
        var changedGrants = canWrite != signedIn.Can("inventory.write")
            || canAdjust != signedIn.Can("inventory.adjust");
        reader = source;
        masters = catalog;
        this.entity = entity;
        canWrite = auth && signedIn.Can("inventory.write");
        canAdjust = auth && signedIn.Can("inventory.adjust");
        // Unlike the other flags, this is not gated on inventory.read.
        canViewPurchases = signedIn.Can("purchase.read");
        if (changedGrants) CloseForm();

        if (source == null)
        {
            live = false;
            // Bumping the generation makes any in-flight Load discard its results when it
            // completes.
            loadGeneration++;
            failure = null;
            lines = [];
            stores = [];
            movementsThisMonth = 0;
            readAt = null;
            loading = false;
            CloseForm();
            if (auth && snapshot != null) ShowSample();
            else RenderAll();
            return;
        }

        live = true;
        // With the same reader and entity, the loaded lines are kept and only actions and state
        // are redrawn to reflect new grants.
        if (!switchScope)
        {
            RenderActions();
            RenderState();
            return;
        }

        loadGeneration++;
        lines = [];
        failure = null;
        readAt = null;
        CloseForm();
        RenderAll();
        // With a null entity, the view stays empty and no read is issued.
        if (entity != null) Load();
    }

    private void ShowSample()
    {
        var tenant = snapshot;
        if (tenant is null) return;
        asAt = tenant.AsAt;
        // Maps warehouse code to name with ordinal matching, and ToDictionary throws if two
        // warehouses share a code.
        var warehouseNames = tenant.Warehouses.ToDictionary(
            warehouse => warehouse.Code, warehouse => warehouse.Name, StringComparer.Ordinal);

        var loaded = new List<StockLineData>();
        foreach (var position in InventoryQueries.Positions(tenant))
        {
            var history = InventoryQueries.MovementsFor(tenant, position.Item.Code);
            var movements = history.Select(movement => (movement.Date, movement.Quantity)).ToArray();
            // Sample lines carry no ids and use "none" as the tracking value. The on-hand quantity
            // fills both of the first two quantity slots and the next three are zero. The trend
            // and the 30-day net come from the same (date, quantity) pairs, anchored at the
            // snapshot date.
            loaded.Add(new StockLineData(
                null,
                position.Item.Code,
                position.Item.Name,
                SampleCategoryKey(position.Item.Category),
                SampleCategoryLabel(position.Item.Category),
                position.Item.Uom,
                position.Item.HsnCode,
                "none",
                position.OnHand,
                position.OnHand,
                0m,
                0m,
                0m,
                position.Value,
                position.Item.StandardCost,
                position.Item.ReorderLevel,
                position.IsBelowReorder,
                [.. position.Locations.Select(balance => new StockLocationLine(
                    null,
                    balance.WarehouseCode,
                    warehouseNames.GetValueOrDefault(balance.WarehouseCode, balance.WarehouseCode),
                    "available",
                    null,
                    balance.Quantity))],
                [.. history.Select(movement => new MovementLine(
                    null, movement.Date, SampleKind(movement.Kind), movement.Reference, movement.Quantity, false))],
                StockHistory.Weekly(
                    position.OnHand,
                    movements,
                    tenant.AsAt,
                    12),
                StockHistory.NetSince(movements, tenant.AsAt, 30)));
        }
        lines = loaded;

        // Sample stores have Guid.Empty ids and are labelled as the code and name joined with a
        // middle dot.
        stores = [.. tenant.Warehouses.Select(warehouse => new StoreChoice(
            Guid.Empty, warehouse.Code, warehouse.Code + "  ·  " + warehouse.Name, null))];
        // Counts only movements that fall in the same year and month as the snapshot date.
        movementsThisMonth = tenant.StockMovements.Count(movement =>
            movement.Date.Year == tenant.AsAt.Year && movement.Date.Month == tenant.AsAt.Month);
        RenderAll();
    }

    private async void Load()
    {
        var source = reader;
        var scope = entity;
        if (source == null || scope == null) return;
        // No cancellation is requested from here; staleness is handled by the generation check
        // instead.
        var cancel = CancellationToken.None;
        // This increments again after Bind's own increment, so the value captured here is the one
        // later compared.
        var generation = ++loadGeneration;
        loading = true;
        RenderState();
        try
        {
            // All reads start before any await, so they run concurrently. The warehouse and site
            // reads are skipped when there is no catalog.
            var summaryTask = source.SummarizeAsync(scope.LegalEntityId, cancel);
            var locationTask = source.ListLocationsAsync(scope.LegalEntityId, null, cancel);
            var registerTask = source.ListMovementsAsync(new MovementFilter(scope.LegalEntityId, null, null, null, 200, null), cancel);
            var storeTask = masters?.ListWarehousesAsync(null, cancel);
            var siteTask = masters?.ListSitesAsync(cancel);
            var tasks = new List<Task> { summaryTask, locationTask, registerTask };
            if (storeTask != null) tasks.Add(storeTask);
            if (siteTask != null) tasks.Add(siteTask);
            await Task.WhenAll(tasks);
            // A newer Bind or Load has moved the generation on, so these results belong to an
            // older scope and are dropped.
            if (generation != loadGeneration) return;
            var summaryResult = await summaryTask;
            // A failed summary aborts the rebuild, leaving the previous lines in place alongside
            // the failure.
            if (!summaryResult.Ok)
            {
                failure = summaryResult.Failure;
                loading = false;
                RenderAll();
                return;
            }

            var locationResult = await locationTask;
            var register = await registerTask;
            var warehouses = storeTask is null ? [] : (await storeTask).Value ?? [];
            var sites = siteTask is null ? [] : (await siteTask).Value ?? [];
            // The first failure among the remaining reads is reported, yet the lines are still
            // built, with empty lists standing in for missing values.
            failure = locationResult.Failure
                ?? register.Failure
                ?? (storeTask is null ? null : (await storeTask).Failure)
                ?? (siteTask is null ? null : (await siteTask).Failure);
            asAt = DateOnly.FromDateTime(DateTime.Today);
            lines = BuildLines(summaryResult.Value, locationResult.Value ?? [], register.Value?.Movements ?? [], asAt);
            // With a catalog, stores are the eligible warehouses sorted by code. Without one,
            // stores are derived from the location rows grouped by warehouse id, and the first row
            // of each group supplies the code and name.
            stores = masters is not null
                ? StockWarehouses.Eligible(scope.LegalEntityId, sites, warehouses)
                    .OrderBy(warehouse => warehouse.WarehouseCode, StringComparer.Ordinal)
                    .Select(warehouse => new StoreChoice(
                        warehouse.WarehouseId,
                        warehouse.WarehouseCode,
                        warehouse.WarehouseCode + "  ·  " + warehouse.Name,
                        null)).ToList()
                : [.. (locationResult.Value ?? [])
                    .GroupBy(location => location.WarehouseId)
                    .Select(group => new StoreChoice(
                        group.Key,
                        group.First().WarehouseCode,
                        group.First().WarehouseCode + "  ·  " + group.First().WarehouseName,
                        null))
                    .OrderBy(store => store.Code, StringComparer.Ordinal)];
            // The register request asked for at most 200 movements, so this count covers only the
            // rows returned.
            movementsThisMonth = (register.Value?.Movements ?? [])
                .Count(movement => movement.BusinessDate.Year == asAt.Year
                    && movement.BusinessDate.Month == asAt.Month);
            // Records the moment of the last successful read.
            readAt = DateTimeOffset.Now;
            loading = false;
            RenderAll();
        }
        catch (OperationCanceledException) { }
    }
}
