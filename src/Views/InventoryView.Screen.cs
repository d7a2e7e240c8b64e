/*
 * Draws a tenant's stock on hand and posts stock movements against it. The data comes either from
 * a sample tenant passed to Show, or from the live readers passed to Bind, which Load reads. Both
 * paths fill the shared `lines` list. RenderAll then rebuilds the views, insight tiles, status
 * text, filtered and sorted item list and action buttons from it, and each selection change
 * redraws the detail column. The `live`, `loadGeneration` and `failure` fields decide which path
 * is current and drop stale reads. OpenForm fills the record form for the selected line and
 * OnFormSubmit posts it. The post goes as a NewMovement, an undo or a reorder level, then the
 * outcome is shown and the data is read again.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Printing;
using Dalvodor.Windows.ClientGate.Register;
using ItemCategory = Dalvodor.Windows.ClientGate.Domain.ItemCategory;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The cell's stock on hand: every item the signed-in legal entity has stock for, with what it
/// is, where it is, and the few decisions a stores supervisor makes about it — record a
/// delivery, an issue, a transfer, a release out of quarantine, a count, a write-off, taking a
/// movement back, or a reorder level.
/// </summary>
/// <remarks>
/// Every amount is read from the cell when the screen asks. The sample path only draws the
/// loaded tenant.
/// </remarks>
public partial class InventoryView : UserControl
{
    /// <summary>
    /// AllGlyph heads the All items view. The five category glyphs are chosen by Look from a
    /// category key. The last three mark the condition views that BuildViews adds after the
    /// category views.
    /// </summary>
    const string AllGlyph = "\uE71D";
    const string CellGlyph = "\uE859";
    const string BmsGlyph = "\uE770";
    const string ComponentGlyph = "\uE7B8";
    const string PackGlyph = "\uE8F1";
    const string ConsumableGlyph = "\uE8EC";
    const string ShortGlyph = "\uE7BA";
    const string EmptyGlyph = "\uE894";
    const string QuarantineGlyph = "\uE72E";

    /// <summary>
    /// The one list every render reads. ShowSample clears and refills it in place, Load replaces it
    /// with a new list from BuildLines, and Bind empties it when the binding changes.
    /// </summary>
    List<StockLineData> lines = new();
    /// <summary>
    /// The dressed, filtered and sorted rows bound to ItemList. Only ApplyFilter sets it, and it is
    /// the source of the view note's item count and value.
    /// </summary>
    IReadOnlyList<StockLine> visible = [];
    /// <summary>
    /// The last tenant given to Show. It is kept even in live mode, so Bind can return to drawing
    /// it when the reader becomes null.
    /// </summary>
    TenantSnapshot? snapshot;
    IInventoryReader? reader;
    IMastersReader? masters;
    LegalEntity? entity;
    /// <summary>
    /// Read from the principal's grants on every Bind. canWrite covers receive, issue, transfer and
    /// release. canAdjust covers count, scrap, undo and reorder level, and OpenForm checks the
    /// matching flag again before filling the form.
    /// </summary>
    bool canWrite;
    bool canAdjust;
    /// <summary>
    /// True while Bind holds a non-null reader. While it is false, Show redraws the sample,
    /// RenderState names the data as sample, and OpenForm refuses every form.
    /// </summary>
    bool live;
    int movementsThisMonth;
    /// <summary>
    /// The last read's failure. If no lines are loaded it replaces the list with an error note;
    /// otherwise RenderState shows it as a partial-read note beside the lines already held.
    /// </summary>
    CellFailure? failure;
    /// <summary>
    /// Null until the first complete read for the current binding. RenderState uses "loading with
    /// no readAt" to say the cell is being read, rather than showing an old read time.
    /// </summary>
    DateTimeOffset? readAt;
    bool loading;
    /// <summary>
    /// Bumped by each Load start and by each rebinding. A Load keeps its own number and drops its
    /// results if the number moved while it awaited. Example: a read starts as 5, the user switches
    /// entity (6), and a new read starts as 7. When read 5 finishes, 5 ≠ 7, so its data is never
    /// drawn.
    /// </summary>
    int loadGeneration;
    /// <summary>
    /// The date the figures are valued at. It is the sample tenant's AsAt, or today after a live
    /// read, and it anchors the trend, the 30-day figure and the month's movement count.
    /// </summary>
    DateOnly asAt = DateOnly.FromDateTime(DateTime.Today);
    List<StockView> views = [];
    List<StoreChoice> stores = [];
    /// <summary>
    /// Which record form is open; None means closed. OnFormSubmit switches on it, and a selection
    /// change closes any open form.
    /// </summary>
    StockForm form = StockForm.None;
    /// <summary>
    /// The "Recent movements" heading in the detail column, which ShowMovements scrolls to. It is
    /// reset to null on every RenderDetail and stays null when no item is selected.
    /// </summary>
    FrameworkElement? movementsAnchor;

    /// <summary>Raised instead of opening the receipt form when a host handles receiving goods.</summary>
    public event EventHandler<ReceiveGoodsRequestedEventArgs>? ReceiveRequested;

    /// <summary>
    /// OpenForm treats Count, Scrap, Undo and ReorderLevel as adjusting, which needs canAdjust. The
    /// other kinds need canWrite. None is the closed state.
    /// </summary>
    enum StockForm { None, Receive, Issue, Transfer, Release, Count, Scrap, Undo, ReorderLevel }

    /// <summary>
    /// ApplyFilter switches on SortBox.SelectedIndex, so the order of these labels is the contract:
    /// 0 lowest cover, 1 value, 2 moved, 3 name. Reordering them means changing that switch too.
    /// </summary>
    static readonly string[] SortOrders = ["Lowest cover first", "Highest value first", "Most moved first", "By name"];
    /// <summary>
    /// The keys must match the status strings on the cell's locations. OpenForm looks up its
    /// default source status here with First, which throws if the key is absent, and uses index 0,
    /// available, as the default release target.
    /// </summary>
    static readonly StatusChoice[] Statuses =
    [
        new("available", "Available"),
        new("quarantined", "In quarantine"),
        new("on_hold", "On hold"),
        new("rejected", "Rejected"),
    ];

    public InventoryView()
    {
        // The sort starts at index 0, lowest cover first.
        InitializeComponent();
        Composer.Attach(FormCard, WriteResult, FormSubmit, FormCancel, "Stock");
        SortBox.ItemsSource = SortOrders;
        SortBox.SelectedIndex = 0;
        FromStatusInput.ItemsSource = Statuses;
        ToStatusInput.ItemsSource = Statuses;
        // The handler is removed on Unloaded, so a screen taken out of the tree stops rebuilding
        // on theme changes.
        Theme.Changed += OnThemeChanged;
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
    }

    /// <summary>
    /// Records the loaded tenant to draw in sample mode. Stock on hand is derived from the
    /// tenant's movements, so the sample's positions are the stock list.
    /// </summary>
    public void Show(TenantSnapshot tenant)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        snapshot = tenant;
        // In live mode the tenant is only stored, to be drawn if Bind later drops to a null
        // reader.
        if (!live)
        {
            ShowSample();
        }
    }

    /// <summary>
    /// Connects the screen to a tenant cell's reader and the masters reader, or to none. A
    /// <c>null</c> reader — no endpoint chosen, or the cell unreachable — returns to drawing
    /// the loaded tenant.
    /// </summary>
    public void Bind(IInventoryReader? source, IMastersReader? catalog, Principal signedIn, LegalEntity? entity)
    {
        ArgumentNullException.ThrowIfNull(signedIn);
        // True when the reader object differs or the legal entity id differs, with null counted as
        // an id. Example: same reader, entity A then B, gives true. Rebinding the same reader and
        // entity after a sign-in change gives false, so only the buttons and the status text are
        // redrawn.
        var entityChanged = !ReferenceEquals(reader, source)
            || this.entity?.LegalEntityId != entity?.LegalEntityId;
        reader = source;
        masters = catalog;
        this.entity = entity;
        // The grants are refreshed on every Bind, even when neither the reader nor the entity
        // changed.
        canWrite = signedIn.Can("inventory.write");
        canAdjust = signedIn.Can("inventory.adjust");
        // Going offline bumps the generation so a read in flight is dropped. It also clears the
        // failure and closes any open form, then redraws the sample if one was shown.
        if (source is null)
        {
            live = false;
            loadGeneration++;
            failure = null;
            CloseForm();
            if (snapshot is not null)
            {
                ShowSample();
            }
            return;
        }
        live = true;
        if (!entityChanged)
        {
            RenderActions();
            RenderState();
            return;
        }
        // A new binding starts from nothing: an empty list, no failure and no read time. RenderAll
        // then draws the empty screen, which RenderState words as reading, before Load starts.
        // Without an entity no read is made, and RenderState asks for one.
        loadGeneration++;
        lines = new();
        failure = null;
        readAt = null;
        CloseForm();
        RenderAll();
        if (entity is not null)
        {
            Load();
        }
    }

    void ShowSample()
    {
        // Returns when Show has never been called, leaving the screen as it is.
        if (snapshot is not { } tenant)
        {
            return;
        }
        asAt = tenant.AsAt;
        // Warehouse codes must be unique within the tenant, since ToDictionary throws on a repeat.
        // A location whose code is missing here shows its code as its name.
        var warehouseNames = tenant.Warehouses.ToDictionary(
            static warehouse => warehouse.Code,
            static warehouse => warehouse.Name,
            StringComparer.Ordinal);
        lines.Clear();
        // Each sample line counts its whole on hand as available, with no quarantine, hold or
        // rejection, and with tracking "none". It has no item id, so the forms, the challan and
        // undo cannot act on it. Its cost is the item's standard cost, which RenderDetail labels
        // as such.
        foreach (var position in InventoryQueries.Positions(tenant))
        {
            var movements = InventoryQueries.MovementsFor(tenant, position.Item.Code);
            // Date and quantity pairs of the item's movements. The current on hand, these pairs
            // and the as-at date go to StockHistory for a 12-week Trend and a 30-day Moved figure.
            var dated = movements
                .Select(static movement => (movement.Date, movement.Quantity))
                .ToArray();
            lines.Add(new StockLineData(
                ItemId: null,
                Code: position.Item.Code,
                Name: position.Item.Name,
                CategoryKey: SampleCategoryKey(position.Item.Category),
                CategoryLabel: SampleCategoryLabel(position.Item.Category),
                Uom: position.Item.Uom,
                Hsn: position.Item.HsnCode,
                TrackingMode: "none",
                OnHand: position.OnHand,
                Available: position.OnHand,
                Quarantined: decimal.Zero,
                OnHold: decimal.Zero,
                Rejected: decimal.Zero,
                Value: position.Value,
                AverageCost: position.Item.StandardCost,
                ReorderLevel: position.Item.ReorderLevel,
                IsBelowReorder: position.IsBelowReorder,
                Locations: position.Locations
                    .Select(balance => new StockLocationLine(
                        WarehouseId: null,
                        WarehouseCode: balance.WarehouseCode,
                        WarehouseName: warehouseNames.GetValueOrDefault(balance.WarehouseCode, balance.WarehouseCode),
                        Status: "available",
                        LotCode: null,
                        Quantity: balance.Quantity))
                    .ToList(),
                Movements: movements
                    .Select(movement => new MovementLine(
                        movementId: null,
                        date: movement.Date,
                        kind: SampleKind(movement.Kind),
                        reference: movement.Reference,
                        quantity: movement.Quantity,
                        reversed: false))
                    .ToList(),
                Trend: StockHistory.Weekly(position.OnHand, dated, tenant.AsAt, 12),
                Moved: StockHistory.NetSince(dated, tenant.AsAt, 30)));
        }
        // The sample store choices carry a code and a "code · name" label. They fill the form's
        // store pickers, which OpenForm never opens outside live mode.
        stores = tenant.Warehouses.Select(warehouse => new StoreChoice(
            Guid.Empty, warehouse.Code, warehouse.Code + "  ·  " + warehouse.Name)).ToList();
        // Counts movements in the same calendar month and year as AsAt, whatever their day.
        // Movements later in that month than AsAt count too.
        movementsThisMonth = tenant.StockMovements
            .Count(movement => movement.Date.Year == tenant.AsAt.Year && movement.Date.Month == tenant.AsAt.Month);
        // Every render runs from the refilled list.
        RenderAll();
    }

    /// <summary>
    /// Reads the stock on hand from the cell: where each item sits, what it is worth, and the
    /// movements that made it. The screen falls to an error state and keeps what it has if a
    /// call fails, and drops a read that a newer one has replaced.
    /// </summary>
    async void Load()
    {
        // Without a reader or an entity there is nothing to read. The generation is left
        // untouched, so a read already running still lands.
        if (reader is not { } stock || entity is not { } entityLoaded)
        {
            return;
        }
        // Claiming a fresh generation here drops any earlier read still awaiting. The loading flag
        // lets RenderState and the empty notes say the cell is being read.
        var generation = ++loadGeneration;
        loading = true;
        RenderState();
        try
        {
            // The stores come from the masters cell when there is one; the ledger holds a
            // store only where it holds stock.
            var summaryTask = stock.SummarizeAsync(entityLoaded.LegalEntityId);
            // All four reads run at once. The movement register is capped at 200, so older
            // movements are missing from every item's list, trend and 30-day figure, and from the
            // month count. storeTask is null when there is no masters reader.
            var locationTask = stock.ListLocationsAsync(entityLoaded.LegalEntityId, null);
            var registerTask = stock.ListMovementsAsync(new MovementFilter(entityLoaded.LegalEntityId, Limit: 200));
            var storeTask = masters?.ListWarehousesAsync(null);
            await Task.WhenAll(storeTask is null
                ? new Task[] { summaryTask, locationTask, registerTask }
                : new Task[] { summaryTask, locationTask, registerTask, storeTask });
            // A newer read or a rebinding has taken over. That read now owns the loading flag and
            // the drawing, so this one leaves both alone.
            if (generation != loadGeneration)
            {
                return;
            }
            var summary = await summaryTask;
            // Only the summary is fatal. On its failure the lines already held are kept and drawn
            // with the failure, so a failed refresh shows the last good read with a partial-read
            // note.
            if (!summary.Ok)
            {
                failure = summary.Failure;
                loading = false;
                RenderAll();
                return;
            }
            var locations = await locationTask;
            var register = await registerTask;
            // A masters failure, or no masters reader, gives an empty list. The store choices then
            // fall back to the stores found in the locations.
            var warehouses = storeTask is null ? [] : (await storeTask).Value ?? [];
            // A locations or register failure is recorded but does not stop the read. The lines
            // are built with an empty list for the failed part, and the locations failure is the
            // one shown when both fail.
            failure = locations.Failure ?? register.Failure;
            asAt = DateOnly.FromDateTime(DateTime.Today);
            lines = BuildLines(summary.Value, locations.Value ?? [], register.Value?.Movements ?? [], asAt);
            // Until the store register is read, the stores the ledger holds are the list the
            // user may work against.
            stores = warehouses.Count > 0
                ? warehouses
                    .Where(warehouse => warehouse.State == "active")
                    .OrderBy(warehouse => warehouse.WarehouseCode, StringComparer.Ordinal)
                    .Select(warehouse => new StoreChoice(
                        warehouse.WarehouseId, warehouse.WarehouseCode, warehouse.WarehouseCode + "  ·  " + warehouse.Name))
                    .ToList()
                : (locations.Value ?? [])
                    .GroupBy(static location => location.WarehouseId)
                    .Select(static group => new StoreChoice(
                        group.Key, group.First().WarehouseCode, group.First().WarehouseCode + "  ·  " + group.First().WarehouseName))
                    .OrderBy(static store => store.Code, StringComparer.Ordinal)
                    .ToList();
            // The count covers only the movements returned, so at most 200.
            movementsThisMonth = (register.Value?.Movements ?? [])
                .Count(movement => movement.BusinessDate.Year == asAt.Year && movement.BusinessDate.Month == asAt.Month);
            // Setting readAt before RenderAll turns the subtitle from "reading" to the read time.
            readAt = DateTimeOffset.Now;
            loading = false;
            RenderAll();
        }
        catch (OperationCanceledException)
        {
            // The call outlived the view; there is nothing to tell a user who is gone.
        }
    }

    /// <summary>
    /// Turns the cell's computed figures into drawn lines: each item's balance with its code,
    /// unit and category, its value in rupees, where it sits, and its movements newest first.
    /// </summary>
    static List<StockLineData> BuildLines(
        StockSummary summary,
        IReadOnlyList<StockLocation> locations,
        IReadOnlyList<MovementSummary> register,
        DateOnly asAt)
    {
        // Lookups by item id. An item with no locations or no movements gets an empty sequence
        // from the indexer, not an error. Rows for items absent from the summary are never drawn.
        var where = locations.ToLookup(static location => location.ItemId);
        var events = register.ToLookup(static movement => movement.ItemId);
        var drawn = new List<StockLineData>();
        foreach (var item in summary.Items)
        {
            // Newest first by sequence number. Undoable relies on this order, as do the detail
            // column's first 12 rows.
            var moves = events[item.ItemId]
                .OrderByDescending(static movement => movement.Seq)
                .ToArray();
            // Movements naming a destination store or a destination status are dropped, so
            // transfers and releases feed neither the trend nor the 30-day figure.
            var dated = moves
                .Where(static movement => movement.ToWarehouseId is null && movement.ToStatus is null)
                .Select(static movement => (movement.BusinessDate, movement.QuantityBase))
                .ToArray();
            // Money arrives in minor units and is divided by 100. For example, ValueMinor 1234567
            // becomes ₹12,345.67. A missing name falls back to the code and a missing unit to
            // "NOS". A missing reorder level becomes zero, which the detail shows as "none set".
            // HSN is left null, so live lines show none.
            drawn.Add(new StockLineData(
                ItemId: item.ItemId,
                Code: item.ItemCode,
                Name: item.Name ?? item.ItemCode,
                CategoryKey: item.CategoryKey,
                CategoryLabel: InventoryWords.CategoryLabel(item.CategoryKey),
                Uom: item.UqcCode ?? "NOS",
                Hsn: null,
                TrackingMode: item.TrackingMode,
                OnHand: item.OnHand,
                Available: item.Available,
                Quarantined: item.Quarantined,
                OnHold: item.OnHold,
                Rejected: item.Rejected,
                Value: item.ValueMinor / 100m,
                AverageCost: item.AverageCostMinor / 100m,
                ReorderLevel: item.ReorderLevel ?? decimal.Zero,
                IsBelowReorder: item.BelowReorder,
                Locations: where[item.ItemId]
                    .OrderBy(static location => location.WarehouseCode, StringComparer.Ordinal)
                    .ThenBy(static location => location.Status, StringComparer.Ordinal)
                    .Select(static location => new StockLocationLine(
                        location.WarehouseId, location.WarehouseCode, location.WarehouseName,
                        location.Status, location.LotCode, location.OnHand))
                    .ToList(),
                Movements: moves.Select(static movement => new MovementLine(
                    movement.MovementId, movement.BusinessDate, movement.Kind,
                    ReferenceOf(movement), movement.QuantityBase, movement.ReversedByMovementId is not null)).ToList(),
                Trend: StockHistory.Weekly(item.OnHand, dated, asAt, 12),
                Moved: StockHistory.NetSince(dated, asAt, 30)));
        }
        return drawn;
    }

    /// <summary>
    /// The line a movement row names: its source document when it carries one, otherwise the
    /// stores or statuses it moved between, otherwise its reason, lot or store.
    /// </summary>
    static string ReferenceOf(MovementSummary movement)
    {
        // First match wins. Example: source "S1" with lot "L7" gives "S1 · L7". A transfer with no
        // source from A to B gives "A → B". A release gives the two status labels with an arrow.
        if (movement.SourceReference is { Length: > 0 } source)
        {
            return movement.LotCode is { Length: > 0 } lot ? source + "  ·  " + lot : source;
        }
        if (movement.ToWarehouseCode is { Length: > 0 } destination)
        {
            return movement.WarehouseCode + " → " + destination;
        }
        if (movement.ToStatus is { Length: > 0 } moving)
        {
            return InventoryWords.StatusLabel(movement.Status) + " → " + InventoryWords.StatusLabel(moving);
        }
        // With nothing else set, the reason is used, then the lot, then the store code.
        return movement.Reason ?? movement.LotCode ?? movement.WarehouseCode;
    }

    /// <summary>The sample tenant's category key: the keys the cell's items carry.</summary>
    static string SampleCategoryKey(ItemCategory category) => category switch
    {
        ItemCategory.Cell => "cell",
        ItemCategory.Bms => "pcba",
        ItemCategory.FinishedPack => "battery",
        ItemCategory.Consumable => "consumable",
        _ => "other"
    };

    /// <summary>The sample tenant's category label.</summary>
    static string SampleCategoryLabel(ItemCategory category) => category switch
    {
        ItemCategory.Cell => "Cells",
        ItemCategory.Bms => "Boards",
        ItemCategory.Component => "Components",
        ItemCategory.FinishedPack => "Finished packs",
        _ => "Consumables"
    };

    /// <summary>The sample's one name for a kind of movement.</summary>
    static string SampleKind(MovementKind kind) => kind switch
    {
        MovementKind.Receipt => "receipt",
        MovementKind.Issue => "issue",
        MovementKind.Completion => "completion",
        MovementKind.Transfer => "transfer",
        MovementKind.Adjustment => "adjustment",
        MovementKind.Scrap => "scrap",
        _ => "dispatch"
    };

    void OnThemeChanged(object? sender, EventArgs e)
    {
        // Item rows and the detail are code, not bindings: rebuild them all.
        RenderAll();
    }

    /// <summary>Builds the screen's parts from the loaded lines, state included.</summary>
    void RenderAll()
    {
        // Order matters. ApplyFilter needs the view list BuildViews sets, and RenderActions reads
        // the selection that ApplyFilter restores.
        BuildViews();
        RenderInsight();
        RenderState();
        ApplyFilter();
        RenderActions();
    }

    /// <summary>
    /// The screen's ways of looking at what is on hand: everything, one view per category, and
    /// the conditions the supervisor acts on. The condition views are filters, so an item can
    /// appear in two at once.
    /// </summary>
    void BuildViews()
    {
        // StockView takes a name, a glyph, a brush key, a match and a grouping flag. All items and
        // the condition views are grouped by category in the list. The one-category views are not,
        // since grouping them would add nothing.
        List<StockView> built = [new StockView("All items", AllGlyph, "Ink2", static _ => true, true)];
        foreach (var category in lines
            .Select(static line => line.CategoryLabel)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(static label => label, StringComparer.CurrentCulture))
        {
            // A category view takes its glyph and colour from the key of the first line carrying
            // that label.
            var (glyph, brushKey, _) = Look(lines.First(line => line.CategoryLabel == category).CategoryKey);
            built.Add(new StockView(category, glyph, brushKey, line => line.CategoryLabel == category, false));
        }
        built.Add(new StockView("Below reorder", ShortGlyph, "Crit", static line => line.IsBelowReorder, true));
        built.Add(new StockView("Nothing on hand", EmptyGlyph, "Warn", static line => line.OnHand == decimal.Zero, true));
        // The quarantine view exists only while some line holds quarantined quantity. Open simply
        // does nothing for it otherwise.
        if (lines.Any(static line => line.Quarantined > decimal.Zero))
        {
            built.Add(new StockView(
                "In quarantine", QuarantineGlyph, "Warn", static line => line.Quarantined > decimal.Zero, true));
        }
        foreach (var view in built)
        {
            // Counts are taken over every line, whatever the search text.
            view.Count = lines.Count(view.Match);
            view.GlyphBrush = ChartPrimitives.Token(this, view.BrushKey);
        }
        // The selected view is kept by name across a rebuild. If it has gone, for example
        // quarantine cleared by a reload, the screen returns to All items.
        string? keep = (ViewList.SelectedItem as StockView)?.Name;
        views = built;
        ViewList.ItemsSource = views;
        ViewList.SelectedItem = views.Find(view => view.Name == keep) ?? views[0];
    }

    /// <summary>The screen's opening line: stock value, lines in use, stores in use, and what needs a decision.</summary>
    void RenderInsight()
    {
        // Stock value sums the line values. "Items in stock" counts any non-zero on hand,
        // including a negative one.
        var value = lines.Sum(static line => line.Value);
        var belowReorder = lines.Count(static line => line.IsBelowReorder);
        var empty = lines.Count(static line => line.OnHand == decimal.Zero);
        var quarantined = lines.Count(static line => line.Quarantined > decimal.Zero);
        // Stores are counted by distinct code over every location row, including rows holding
        // zero.
        var storeCount = lines
            .SelectMany(static line => line.Locations)
            .Select(static location => location.WarehouseCode)
            .Distinct(StringComparer.Ordinal)
            .Count();
        // Tiles with an action open the named view. Below reorder is always shown and is good at
        // zero. The quarantine and empty tiles appear only when their count is above zero.
        var tiles = new List<InsightItem>
        {
            new("₹" + value.ToString("N0", CultureInfo.CurrentCulture), "stock value", TileTone.Neutral),
            new(lines.Count(static line => line.OnHand != decimal.Zero).ToString("N0", CultureInfo.CurrentCulture),
                "items in stock", TileTone.Neutral),
            new(storeCount.ToString("N0", CultureInfo.CurrentCulture), storeCount == 1 ? "store" : "stores", TileTone.Neutral),
            new(belowReorder.ToString("N0", CultureInfo.CurrentCulture), "below reorder",
                belowReorder == 0 ? TileTone.Good : TileTone.Critical,
                () => Open("Below reorder"), "Show the items that need buying"),
            new(movementsThisMonth.ToString("N0", CultureInfo.CurrentCulture), "movements this month", TileTone.Neutral),
        };
        if (quarantined > 0)
        {
            tiles.Add(new(quarantined.ToString("N0", CultureInfo.CurrentCulture), "awaiting inspection", TileTone.Warning,
                () => Open("In quarantine"), "Show the items with quantity in quarantine"));
        }
        if (empty > 0)
        {
            tiles.Add(new(empty.ToString("N0", CultureInfo.CurrentCulture), "with nothing on hand", TileTone.Warning,
                () => Open("Nothing on hand"), "Show the items that have run out"));
        }
        InsightHost.Children.Clear();
        InsightHost.Children.Add(InsightStrip.Build(this, tiles));
    }

    /// <summary>Says what the content area holds before the first read lands and when a read cannot be served whole.</summary>
    void RenderState()
    {
        // Refresh exists only for a live reader.
        RefreshButton.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        if (!live)
        {
            SubtitleText.Text =
                $"What is on hand, where, and what needs buying  ·  valued as at {asAt:dd MMM yyyy}  ·  generated sample data, no server";
            StateNote.Visibility = Visibility.Collapsed;
            return;
        }
        var entityName = entity?.EntityName ?? "no legal entity chosen";
        if (entity is null)
        {
            SubtitleText.Text = "What is on hand, where, and what needs buying";
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = "Choose a legal entity to see its stock.";
            return;
        }
        // A failure with no lines replaces the list. With lines held, the final branch shows the
        // read time and a partial-read note instead. The cell's refusal is worded by
        // InventoryWords; any other failure shows its detail.
        if (failure is not null && lines.Count == 0)
        {
            SubtitleText.Text = $"What is on hand, where, and what needs buying  ·  {entityName}";
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = failure.IsRefusal
                ? $"The cell refused to answer: {InventoryWords.Describe(failure, "unit", "the store")}"
                : $"The cell could not be read: {failure.Detail}";
            return;
        }
        // Only the first read of a binding shows "reading the cell". A refresh keeps showing the
        // previous read time until it lands.
        if (loading && readAt is null)
        {
            SubtitleText.Text = $"What is on hand, where, and what needs buying  ·  {entityName}  ·  reading the cell…";
            StateNote.Visibility = Visibility.Collapsed;
            return;
        }
        SubtitleText.Text =
            $"What is on hand, where, and what needs buying  ·  {entityName}  ·  read from the cell at {readAt?.ToLocalTime():HH:mm:ss}";
        StateNote.Visibility = failure is null ? Visibility.Collapsed : Visibility.Visible;
        if (failure is not null)
        {
            StateNote.Text = $"Part of the stock could not be read: {failure.Detail}";
        }
    }

    /// <summary>
    /// The means of acting on the highlighted item. Recording and the correcting actions need
    /// their grant; without it the means are not shown.
    /// </summary>
    void RenderActions()
    {
        // The movements and copy buttons need any selected row, sample rows included.
        var selected = ItemList.SelectedItem is StockLine;
        MovementsButton.IsEnabled = selected;
        CopyCodeButton.IsEnabled = selected;
        // The action bar is shown only live, with an entity, and with at least one grant. The
        // record button is hidden only when live with an entity and no write grant; in sample mode
        // it stays, and OpenForm answers with the sample note.
        RecordActions.Visibility = live && entity is not null && (canWrite || canAdjust) ? Visibility.Visible : Visibility.Collapsed;
        RecordButton.Visibility = live && entity is not null && !canWrite ? Visibility.Collapsed : Visibility.Visible;
        foreach (var button in new[] { ReceiveButton, IssueButton, TransferButton, ReleaseButton })
        {
            button.Visibility = canWrite ? Visibility.Visible : Visibility.Collapsed;
            button.IsEnabled = selected;
        }
        foreach (var button in new[] { CountButton, ScrapButton, UndoButton, ReorderLevelButton })
        {
            button.Visibility = canAdjust ? Visibility.Visible : Visibility.Collapsed;
            button.IsEnabled = selected;
        }
        // Release needs some non-available quantity on the line. Undo needs a movement that
        // Undoable accepts.
        if (ItemList.SelectedItem is StockLine line)
        {
            ReleaseButton.IsEnabled = line.Data.Quarantined + line.Data.OnHold + line.Data.Rejected > decimal.Zero;
            UndoButton.IsEnabled = Undoable(line) is not null;
        }
    }

    /// <summary>The last movement of the line not yet taken back: the one the undo acts on.</summary>
    static MovementLine? Undoable(StockLine line)
        => line.Data.Movements.FirstOrDefault(static movement =>
            movement.MovementId is not null && !movement.Reversed
            && movement.KindKey != "reversal");

    /// <summary>Opens the screen on a named view.</summary>
    void Open(string viewName)
    {
        // Does nothing when no view has that name.
        if (views.Find(view => view.Name == viewName) is { } view)
        {
            ViewList.SelectedItem = view;
        }
    }

    void OnViewChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    void OnSortChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    /// <summary>Reads the balances again.</summary>
    public void Refresh()
    {
        Load();
    }

    void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    void OnFindTextChanged(object sender, TextChangedEventArgs e)
    {
        FindPlaceholder.Visibility = FindBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    void ApplyFilter()
    {
        // Before BuildViews has set a view there is nothing to filter.
        if (ViewList.SelectedItem is not StockView view)
        {
            return;
        }
        // The search is trimmed and matched case-insensitively against code or name.
        var term = FindBox.Text.Trim();
        IEnumerable<StockLineData> matching = lines.Where(view.Match);
        if (term.Length > 0)
        {
            matching = matching.Where(line =>
                line.Code.Contains(term, StringComparison.OrdinalIgnoreCase)
                || line.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
        }
        // The selection is kept by item id, or by code for lines without one.
        Guid? keepId = (ItemList.SelectedItem as StockLine)?.ItemId;
        // Sample lines have no item id, so keepId is null for them and the code is matched
        // instead. With nothing selected both are null and no row matches.
        string? keepCode = (ItemList.SelectedItem as StockLine)?.Code;
        var shown = matching.Select(Dress);
        // Index 2 ranks by absolute 30-day movement, so −40 comes before +25. The default puts
        // below-reorder rows first, because true sorts after false and the order is descending,
        // then lowest cover, then name.
        shown = SortBox.SelectedIndex switch
        {
            1 => shown.OrderByDescending(static row => row.Value).ThenBy(static row => row.Name, StringComparer.CurrentCulture),
            2 => shown.OrderByDescending(static row => Math.Abs(row.Moved)).ThenBy(static row => row.Name, StringComparer.CurrentCulture),
            3 => shown.OrderBy(static row => row.Name, StringComparer.CurrentCulture),
            _ => shown.OrderByDescending(static row => row.IsBelowReorder).ThenBy(static row => row.Coverage)
                .ThenBy(static row => row.Name, StringComparer.CurrentCulture),
        };
        // Dress makes new row objects on every call, so the kept row is found again by id or code,
        // not by reference.
        visible = [.. shown];
        ItemList.Items.GroupDescriptions.Clear();
        if (view.Grouped)
        {
            ItemList.Items.GroupDescriptions.Add(new PropertyGroupDescription(nameof(StockLine.CategoryLabel)));
        }
        ItemList.ItemsSource = visible;
        ViewTitle.Text = view.Name;
        ViewNote.Text = $"{visible.Count:N0} items  ·  ₹{visible.Sum(static row => row.Value):N0}";
        EmptyNote.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // "Reading the cell…" is shown only while a live first read has no lines and no failure;
        // every other empty list says nothing matches.
        EmptyNote.Text = live && lines.Count == 0 && failure is null && loading
            ? "Reading the cell…"
            : "No items match.";
        // The kept row is reselected, or else the first row. With no rows at all the detail is
        // redrawn here, so it shows its empty note.
        if (visible.FirstOrDefault(row => keepId is { } id ? row.ItemId == id : row.Code == keepCode) is { } kept)
        {
            ItemList.SelectedItem = kept;
        }
        else if (visible.Count > 0)
        {
            ItemList.SelectedIndex = 0;
        }
        else
        {
            RenderDetail();
        }
    }

    /// <summary>A category key's glyph and token keys.</summary>
    static (string Glyph, string BrushKey, string SoftKey) Look(string? categoryKey) => categoryKey switch
    {
        "cell" => (CellGlyph, "Accent", "AccentSoft"),
        "pcba" => (BmsGlyph, "Series1", "SeriesTrack"),
        "battery" => (PackGlyph, "Ok", "OkSoft"),
        "consumable" or "packaging" => (ConsumableGlyph, "Muted", "Surface2"),
        _ => (ComponentGlyph, "Ink2", "Surface2"),
    };

    /// <summary>Attaches a drawn line's glyph and the tokens its category key draws from.</summary>
    StockLine Dress(StockLineData data)
    {
        // The brushes are resolved now, not bound. That is why a theme change needs RenderAll to
        // dress the rows again. The cover bar turns critical below reorder.
        var (glyph, brushKey, softKey) = Look(data.CategoryKey);
        return new StockLine(
            data, glyph,
            glyphBrush: ChartPrimitives.Token(this, brushKey),
            tintBrush: ChartPrimitives.Token(this, softKey),
            coverBrush: ChartPrimitives.Token(this, data.IsBelowReorder ? "Crit" : "Series1"));
    }

    void OnItemSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RenderDetail();
        RenderActions();
        // An open record belongs to the line it was opened for; acting on another line means
        // filling it in again.
        if (form != StockForm.None)
        {
            CloseForm();
        }
    }

    /// <summary>Selects the row under the pointer before its context menu opens.</summary>
    void OnItemRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Selecting the row under the pointer fires the selection change, so the context menu's
        // commands act on that row and not the earlier one.
        if (ItemsControl.ContainerFromElement(ItemList, (DependencyObject)e.OriginalSource) is ListBoxItem item)
        {
            item.IsSelected = true;
            item.Focus();
        }
    }

    /// <summary>The detail column's rows, from the highlighted item.</summary>
    void RenderDetail()
    {
        // The detail is rebuilt from scratch on each call, and the anchor is reset until the
        // movements heading is drawn again.
        DetailHost.Children.Clear();
        movementsAnchor = null;
        if (ItemList.SelectedItem is not StockLine line)
        {
            // Live with no lines, the note says the cell is being read or that nothing is in
            // stock. Otherwise it asks for a selection.
            PaneFacts.Note(
                this,
                DetailHost,
                live && lines.Count == 0
                    ? loading
                        ? "Reading the cell…"
                        : "Nothing in stock yet. Receive the first delivery to begin."
                    : "Select an item to see where it is, its position and what moved.");
            return;
        }
        var title = ChartPrimitives.Text(this, line.Name, "CardTitle");
        title.FontSize = 15;
        title.TextWrapping = TextWrapping.Wrap;
        DetailHost.Children.Add(title);
        // Only sample lines carry an HSN code, so only they show one here.
        var identity = line.Data.Hsn is { Length: > 0 } hsn ? "  ·  HSN " + hsn : string.Empty;
        var detailsLine = ChartPrimitives.Text(this,
            line.Code + identity + "  ·  " + line.CategoryLabel, "CardSecondary");
        detailsLine.TextWrapping = TextWrapping.Wrap;
        DetailHost.Children.Add(detailsLine);

        PaneFacts.Heading(this, DetailHost, "Where it is");
        // A bar's width is the store's quantity divided by the larger of 1 and the on hand, times
        // 56, capped at 56. Example: 50 of 200 gives 14. With 0.5 on hand, 0.5 in the store gives
        // 28, because the scale stays at least 1.
        var scale = Math.Max(1, line.OnHand);
        // Location rows holding zero are not drawn. If every row is zero, the note below says so.
        foreach (var location in line.Data.Locations.Where(static location => location.Quantity != decimal.Zero))
        {
            // One position's share of the item's total.
            var grid = new Grid { Height = 24 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            var where = ChartPrimitives.Text(this, location.Label, "AxisLabel");
            where.VerticalAlignment = VerticalAlignment.Center;
            where.TextTrimming = TextTrimming.CharacterEllipsis;
            where.ToolTip = location.WarehouseName;
            Grid.SetColumn(where, 0);
            grid.Children.Add(where);
            var track = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(8, 0, 0, 0),
            };
            track.SetResourceReference(Border.BackgroundProperty, "SeriesTrack");
            var fill = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Min(56, (double)(location.Quantity / scale) * 56),
            };
            // Available stock is drawn in the series colour, rejected in critical, and any other
            // status in warning.
            fill.SetResourceReference(Border.BackgroundProperty,
                location.Status == "available" ? "Series1" : location.Status == "rejected" ? "Crit" : "Warn");
            track.Child = fill;
            Grid.SetColumn(track, 1);
            grid.Children.Add(track);
            var quantity = ChartPrimitives.Text(this, StockLine.Quantity(location.Quantity, line.Uom), "Figure");
            quantity.FontSize = 11.5;
            quantity.VerticalAlignment = VerticalAlignment.Center;
            quantity.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(quantity, 2);
            grid.Children.Add(quantity);
            DetailHost.Children.Add(grid);
        }
        if (!line.Data.Locations.Any(static location => location.Quantity != decimal.Zero))
        {
            PaneFacts.Note(this, DetailHost, "Nothing on hand in any store.");
        }

        PaneFacts.Heading(this, DetailHost, "Position");
        PaneFacts.Fact(this, DetailHost, "On hand", line.OnHandLabel);
        if (line.Data.Quarantined > decimal.Zero)
        {
            PaneFacts.PillFact(this, DetailHost, "In quarantine",
                StockLine.Quantity(line.Data.Quarantined, line.Uom), TileTone.Warning);
        }
        if (line.Data.OnHold > decimal.Zero)
        {
            PaneFacts.PillFact(this, DetailHost, "On hold",
                StockLine.Quantity(line.Data.OnHold, line.Uom), TileTone.Warning);
        }
        if (line.Data.Rejected > decimal.Zero)
        {
            PaneFacts.PillFact(this, DetailHost, "Rejected",
                StockLine.Quantity(line.Data.Rejected, line.Uom), TileTone.Critical);
        }
        // A zero reorder level reads as none set. The cover pill is neutral without a level,
        // critical below it, neutral under a coverage of 2, and good from 2 up; for example, 1.5
        // is neutral and 3 is good.
        PaneFacts.Fact(this, DetailHost, "Reorder level",
            line.Data.ReorderLevel == decimal.Zero ? "none set" : StockLine.Quantity(line.Data.ReorderLevel, line.Uom));
        PaneFacts.PillFact(this, DetailHost, "Cover",
            line.Data.ReorderLevel == decimal.Zero
                ? "no reorder level"
                : line.IsBelowReorder
                    ? line.CoverageLabel + "  below reorder"
                    : line.CoverageLabel,
            line.Data.ReorderLevel == decimal.Zero
                ? TileTone.Neutral
                : line.IsBelowReorder
                    ? TileTone.Critical
                    : line.Coverage < 2 ? TileTone.Neutral : TileTone.Good);
        // Live lines hold the cell's average cost; sample lines hold the item's standard cost, so
        // the label follows the mode.
        if (line.Data.AverageCost is { } cost)
        {
            PaneFacts.Fact(this, DetailHost,
                live ? "Average cost" : "Standard cost", $"₹{cost:N2} per {line.Uom}");
        }
        PaneFacts.Fact(this, DetailHost, "Stock value", line.ValueLabel);
        PaneFacts.Fact(this, DetailHost, "Last 30 days", line.MovedLabel);

        movementsAnchor = PaneFacts.Heading(this, DetailHost, "Recent movements");
        var register = line.Data.Movements;
        if (register.Count == 0)
        {
            PaneFacts.Note(this, DetailHost, "No movement recorded for this item.");
            return;
        }
        // Only the 12 newest movements are drawn from the resource template, with a note counting
        // the rest.
        var rows = new ItemsControl
        {
            ItemsSource = register.Take(12).ToList(),
            ItemTemplate = (DataTemplate)FindResource("MovementRowTemplate"),
            IsTabStop = false,
        };
        DetailHost.Children.Add(rows);
        if (register.Count > 12)
        {
            PaneFacts.Note(this, DetailHost, $"{register.Count - 12:N0} earlier movements not shown.");
        }
    }

    // ── Opening the movements ────────────────────────────────────────────────────────

    /// <summary>Scrolls the detail column to the recent movements; a double click does the same.</summary>
    void OnSeeMovementsClicked(object sender, RoutedEventArgs e)
    {
        ShowMovements();
    }

    void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ShowMovements();
    }

    void ShowMovements()
    {
        // With nothing selected there is no anchor, so only the scroller takes focus.
        movementsAnchor?.BringIntoView();
        DetailScroller.Focus();
    }

    void OnCopyCodeClicked(object sender, RoutedEventArgs e)
    {
        if (ItemList.SelectedItem is not StockLine line)
        {
            return;
        }
        try
        {
            // Clipboard.SetText throws an ExternalException-derived exception when the clipboard
            // cannot be opened. That is turned into a note instead of an error.
            Clipboard.SetText(line.Code);
            ActionNote.Text = $"{line.Code} copied to the clipboard.";
        }
        catch (ExternalException)
        {
            ActionNote.Text = "The clipboard is busy; try again.";
        }
    }

    void OnRecordClicked(object sender, RoutedEventArgs e)
    {
        // The general record button opens the receipt, the same as Receive.
        OpenForm(StockForm.Receive);
    }

    void OnReceiveClicked(object sender, RoutedEventArgs e)
    {
        OpenForm(StockForm.Receive);
    }

    void OnIssueClicked(object sender, RoutedEventArgs e)
    {
        OpenForm(StockForm.Issue);
    }

    void OnTransferClicked(object sender, RoutedEventArgs e)
    {
        OpenForm(StockForm.Transfer);
    }

    void OnReleaseClicked(object sender, RoutedEventArgs e)
    {
        OpenForm(StockForm.Release);
    }

    void OnCountClicked(object sender, RoutedEventArgs e)
    {
        OpenForm(StockForm.Count);
    }

    void OnScrapClicked(object sender, RoutedEventArgs e)
    {
        OpenForm(StockForm.Scrap);
    }

    void OnUndoClicked(object sender, RoutedEventArgs e)
    {
        OpenForm(StockForm.Undo);
    }

    void OnReorderLevelClicked(object sender, RoutedEventArgs e)
    {
        OpenForm(StockForm.ReorderLevel);
    }

    /// <summary>
    /// The stock list report: every item on hand with its position, cost and value, ordered by
    /// code.
    /// </summary>
    async void OnPrintStockClicked(object sender, RoutedEventArgs e)
    {
        // The name is "Sample tenant" offline, else the entity's name, else "Stock". The rows are
        // every loaded line ordered by code, projected in the same way as the CSV export.
        var entityName = !live ? "Sample tenant" : entity?.EntityName ?? "Stock";
        var rows = lines
            .OrderBy(static line => line.Code, StringComparer.Ordinal)
            .Select(static line => new ValuationRow(
                line.Code, line.Name, line.CategoryLabel,
                line.Uom, line.OnHand, line.Available, line.Quarantined,
                line.OnHold, line.Rejected, line.AverageCost, line.Value,
                line.ReorderLevel, line.IsBelowReorder))
            .ToList();
        // Only a live report names a legal entity id.
        Guid? legalEntityId = live ? entity?.LegalEntityId : null;
        var document = await BusinessPrints.StockListAsync(rows, legalEntityId, entityName, DateTimeOffset.Now);
        PrintPreviewWindow.Show(document);
    }

    /// <summary>
    /// The challan for a movement row: the movement is read from the cell, and the masters
    /// reader, when there is one, supplies the item's HSN code.
    /// </summary>
    async void OnChallanClicked(object sender, RoutedEventArgs e)
    {
        // Only movement rows with an id can print a challan, so sample rows do nothing.
        if (sender is not FrameworkElement { DataContext: MovementLine { MovementId: Guid movementId } })
        {
            return;
        }
        if (reader is null || entity is null)
        {
            return;
        }
        ActionNote.Text = "Preparing the challan…";
        // The movement is read fresh from the cell rather than taken from the row.
        var detail = await reader.GetMovementAsync(movementId);
        if (!detail.Ok || detail.Value is null)
        {
            ActionNote.Text = "The transfer could not be read to print. Refresh and try again.";
            return;
        }
        string? hsn = null;
        // The movement rows on screen belong to the selected line, so its average cost and item id
        // stand for the movement's item. Without masters, or on a masters failure, the HSN stays
        // null.
        var averageCost = (ItemList.SelectedItem as StockLine)?.Data.AverageCost;
        if (ItemList.SelectedItem is StockLine { ItemId: Guid lineItem } && masters is not null)
        {
            var item = await masters.GetItemAsync(lineItem);
            if (item is { Ok: true, Value: not null })
            {
                hsn = item.Value.CurrentRevision?.HsnSacCode;
            }
        }
        var document = await BusinessPrints.DeliveryChallanAsync(
            detail.Value, entity.LegalEntityId, hsn, averageCost, entity.EntityName);
        ActionNote.Text = string.Empty;
        PrintPreviewWindow.Show(document);
    }

    // ── The stock report, as a CSV file ──────────────────────────────────────────────

    /// <summary>
    /// Writes every item on hand, ordered by code, to a .csv file the user chooses, and says
    /// where it went.
    /// </summary>
    void OnExportClicked(object sender, RoutedEventArgs e)
    {
        // The time is taken once, before the dialog, and is used for both the suggested file name
        // and the file's content.
        var taken = DateTimeOffset.Now;
        var entityName = live ? entity?.EntityName ?? "stock" : "sample tenant";
        var dialog = new SaveFileDialog
        {
            FileName = StockValuationCsv.SuggestedFileName(entityName, taken),
            Filter = "Comma-separated values|*.csv|All files|*.*",
            DefaultExt = ".csv",
        };
        // A cancelled dialog writes nothing.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        var rows = lines
            .OrderBy(static line => line.Code, StringComparer.Ordinal)
            .Select(static line => new ValuationRow(
                line.Code, line.Name, line.CategoryLabel,
                line.Uom, line.OnHand, line.Available, line.Quarantined,
                line.OnHold, line.Rejected, line.AverageCost, line.Value,
                line.ReorderLevel, line.IsBelowReorder))
            .ToList();
        var document = StockValuationCsv.Write(entityName, taken, rows);
        try
        {
            // Only IO and access errors are caught and reported. The file is written with the
            // encoding RegisterCsv defines.
            File.WriteAllText(dialog.FileName, document, RegisterCsv.FileEncoding);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ActionNote.Text = $"The file could not be written: {ex.Message}";
            return;
        }
        // The note reports the number of rows written, their summed value and where the file went.
        ActionNote.Text =
            $"Valuation of {rows.Count:N0} items, ₹{rows.Sum(static row => row.ValueRupees):N0}, exported to {dialog.FileName}.";
    }

    // ── Recording stock movements ────────────────────────────────────────────────────

    /// <summary>Opens the record form for the highlighted item and the chosen movement, after saying what would be refused and why.</summary>
    void OpenForm(StockForm kind)
    {
        // The checks run in order: sample mode, then a selected item with an id, then the grant,
        // then a host-handled receipt, then undo availability. Only after all of them is the form
        // filled.
        if (!live || reader is null || entity is null)
        {
            ActionNote.Text = "This screen shows sample data. Sign in to a tenant on the Session screen to record stock.";
            return;
        }
        if (ItemList.SelectedItem is not StockLine line || line.ItemId is null)
        {
            ActionNote.Text = "Select an item first.";
            return;
        }
        // Adjusting forms need canAdjust and the rest need canWrite. The refusal names which role
        // is missing.
        var adjusting = kind is StockForm.Count or StockForm.Scrap or StockForm.Undo or StockForm.ReorderLevel;
        if (adjusting ? !canAdjust : !canWrite)
        {
            ActionNote.Text = adjusting
                ? "Counting, scrapping, undoing and reorder levels change stock without a document, so they need the stores supervisor role."
                : "Recording stock needs the stores operator role.";
            return;
        }
        // When a host handles receipts, no form opens here. The suggested store is the warehouse
        // holding the most positive quantity across all statuses. Example: W1 with 30 available
        // and 20 quarantined beats W2 with 40. It is null when the item holds nothing.
        if (kind == StockForm.Receive && ReceiveRequested is { } requested)
        {
            var store = line.Data.Locations
                .Where(static location => location.Quantity > decimal.Zero)
                .GroupBy(static location => location.WarehouseId)
                .OrderByDescending(static group => group.Sum(static location => location.Quantity))
                .Select(static group => group.First())
                .FirstOrDefault();
            CloseForm();
            requested(
                this,
                new ReceiveGoodsRequestedEventArgs(
                    line.ItemId!.Value,
                    line.Code,
                    line.Name,
                    line.Uom,
                    line.Data.TrackingMode,
                    store?.WarehouseId));
            return;
        }
        // The movement to undo is chosen now to word the form's note. UndoAsync chooses it again
        // at submit.
        var undone = kind == StockForm.Undo ? Undoable(line) : null;
        if (kind == StockForm.Undo && undone is null)
        {
            ActionNote.Text = "Nothing of this item can be undone: its last movement is already undone, or was itself an undo.";
            return;
        }
        // Opening a form hides the last outcome and clears the action note.
        form = kind;
        WriteResult.Visibility = Visibility.Collapsed;
        ActionNote.Text = string.Empty;
        var uom = line.Uom;
        // Lot and serial tracked items show a lot field, and serial tracked items also show a
        // serial list.
        var tracked = line.Data.TrackingMode is "lot" or "serial";
        var singular = line.Data.TrackingMode == "serial";
        (FormTitle.Text, FormNote.Text) = kind switch
        {
            StockForm.Receive => ($"Receive {line.Name}", string.Empty),
            StockForm.Issue => ($"Issue {line.Name}", string.Empty),
            StockForm.Transfer => ($"Transfer {line.Name}", string.Empty),
            StockForm.Release => ($"Release {line.Name}", string.Empty),
            StockForm.Count => ($"Count {line.Name}", string.Empty),
            StockForm.Undo => ($"Undo the last movement of {line.Name}",
                $"The {undone!.Kind.ToLower(CultureInfo.CurrentCulture)} of {undone.QuantityLabel} {line.Uom} on {undone.Date:dd MMM} ({undone.Reference}) is reversed exactly; the stock goes back to what it was before it. Say why."),
            StockForm.ReorderLevel => ($"Reorder level for {line.Name}", string.Empty),
            _ => ($"Scrap {line.Name}", string.Empty),
        };
        // Undo and reorder level act on the item as a whole, so they show no store, lot, serials
        // or hints.
        bool noStore = kind is StockForm.Undo or StockForm.ReorderLevel;
        StoreLabel.Text = kind switch
        {
            StockForm.Receive => "Into store",
            StockForm.Transfer => "From store",
            _ => "Store",
        };
        StoreInput.ItemsSource = stores;
        ToStoreInput.ItemsSource = stores;
        // The store that holds most of the quantity the action works on comes first.
        var chosen = line.Data.Locations
            .Where(location => location.Status == "available" || kind is StockForm.Release or StockForm.Scrap)
            .GroupBy(static location => location.WarehouseCode)
            .OrderByDescending(static group => group.Sum(static location => location.Quantity))
            .Select(group => stores.Find(store => store.Code == group.Key))
            .FirstOrDefault(static store => store is not null)
            ?? stores.FirstOrDefault();
        // The source store is the one holding the most quantity the action can use. For release
        // and scrap every status counts; for the other forms only available stock counts. Stores
        // missing from the choice list are skipped, and the first store is the fallback.
        StoreInput.SelectedItem = chosen;
        // The transfer target defaults to the first other store. It is null when there is only one
        // store, which OnFormSubmit then refuses.
        ToStoreInput.SelectedItem = stores.FirstOrDefault(store => store != chosen);
        // Parsed as noStore, or one store or none for a form other than transfer. So a transfer
        // always shows its source store, while other forms hide the picker when there is no
        // choice.
        StoreRow.Visibility = noStore || stores.Count <= 1 && kind != StockForm.Transfer ? Visibility.Collapsed : Visibility.Visible;
        ToStoreRow.Visibility = kind == StockForm.Transfer ? Visibility.Visible : Visibility.Collapsed;
        LotRow.Visibility = tracked && !noStore ? Visibility.Visible : Visibility.Collapsed;
        LotInput.Text = string.Empty;
        SerialsRow.Visibility = singular && !noStore ? Visibility.Visible : Visibility.Collapsed;
        SerialsInput.Text = string.Empty;
        // Both release and scrap pick a source status; only release also picks a target.
        StatusRow.Visibility = kind is StockForm.Release or StockForm.Scrap ? Visibility.Visible : Visibility.Collapsed;
        ToStatusRow.Visibility = kind == StockForm.Release ? Visibility.Visible : Visibility.Collapsed;
        // A release and a write-off post out of a pile, not from the whole item.
        var from = kind == StockForm.Scrap
            ? line.Data.Rejected > decimal.Zero ? "rejected" : "available"
            : line.Data.Quarantined > decimal.Zero
                ? "quarantined"
                : line.Data.OnHold > decimal.Zero ? "on_hold" : "rejected";
        // Scrap takes from rejected stock if there is any, else available. Release takes
        // quarantined, then on hold, then rejected. Example: 5 on hold and nothing quarantined
        // selects on_hold. Each key exists in Statuses, so First finds it.
        FromStatusInput.SelectedItem = Statuses.First(option => option.Key == from);
        // Release defaults to moving the quantity back to available.
        ToStatusInput.SelectedItem = Statuses[0];
        QuantityRow.Visibility = kind == StockForm.Undo ? Visibility.Collapsed : Visibility.Visible;
        QuantityLabel.Text = kind switch
        {
            StockForm.Count => $"Counted quantity ({uom})",
            StockForm.ReorderLevel => $"Reorder level ({uom})",
            _ => $"Quantity ({uom})",
        };
        // The reorder form starts at the current level, with up to six decimals and no trailing
        // zeros: 12.500 shows as "12.5".
        QuantityInput.Text = kind == StockForm.ReorderLevel && line.Data.ReorderLevel > decimal.Zero
            ? line.Data.ReorderLevel.ToString("0.######", CultureInfo.CurrentCulture)
            : string.Empty;
        // A serialled movement's count is the number of serials listed.
        QuantityInput.IsReadOnly = singular && !noStore;
        // Only a receipt takes a cost. It may stay blank when the item has an average, as the hint
        // says.
        CostRow.Visibility = kind == StockForm.Receive ? Visibility.Visible : Visibility.Collapsed;
        CostLabel.Text = $"Cost per {uom} (₹)";
        CostInput.Text = string.Empty;
        // Count, scrap and undo take a reason; count, scrap, undo and reorder level take no
        // reference.
        ReferenceRow.Visibility = kind is StockForm.Count or StockForm.Scrap or StockForm.Undo or StockForm.ReorderLevel
            ? Visibility.Collapsed
            : Visibility.Visible;
        ReferenceLabel.Text = kind switch
        {
            StockForm.Receive => "Challan or invoice number",
            StockForm.Issue => "Work order",
            StockForm.Release => "Inspection reference",
            _ => "Reference",
        };
        ReferenceInput.Text = string.Empty;
        ReasonRow.Visibility = kind is StockForm.Count or StockForm.Scrap or StockForm.Undo ? Visibility.Visible : Visibility.Collapsed;
        ReasonInput.Text = string.Empty;
        FormSubmit.Content = kind switch
        {
            StockForm.Receive => "Record receipt",
            StockForm.Issue => "Record issue",
            StockForm.Transfer => "Record transfer",
            StockForm.Release => "Record release",
            StockForm.Count => "Record count",
            StockForm.Undo => "Undo it",
            StockForm.ReorderLevel => "Set level",
            _ => "Record scrap",
        };
        // The hint is redrawn for store-based forms. Undo and reorder level leave it empty.
        QuantityHint.Text = string.Empty;
        if (!noStore)
        {
            RenderHints(line);
        }
        FormCard.Visibility = Visibility.Visible;
        FormCard.BringIntoView();
        // Undo has no quantity field, so focus goes to its reason.
        if (kind == StockForm.Undo)
        {
            ReasonInput.Focus();
        }
        else
        {
            QuantityInput.Focus();
        }
    }

    /// <summary>Re-reads the position the form acts on whenever the store or the source status changes mid-form.</summary>
    void OnStoreChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only an open form with a selected row needs its hint redrawn.
        if (form != StockForm.None && ItemList.SelectedItem is StockLine line)
        {
            RenderHints(line);
        }
    }

    /// <summary>Keeps the quantity equal to the serial count while the serials are being entered.</summary>
    void OnSerialsChanged(object sender, TextChangedEventArgs e)
    {
        // The quantity is overwritten only while the serials row is visible; there it is read-only
        // and follows the serial count.
        if (SerialsRow.Visibility == Visibility.Visible)
        {
            QuantityInput.Text = SerialLines(SerialsInput.Text).Count.ToString(CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Names the position the action sees — for a receipt, the cost that applies if none is entered; for the other forms, what the store holds, and the lots there.</summary>
    void RenderHints(StockLine line)
    {
        // Release and scrap read from the chosen source status; every other form reads available
        // stock.
        var store = StoreInput.SelectedItem as StoreChoice;
        var status = form is StockForm.Release or StockForm.Scrap
            ? FromStatusInput.SelectedItem as StatusChoice
            : null;
        string statusKey = status?.Key ?? "available";
        // Every location row at the chosen store in that status, across lots. Example: quarantined
        // rows of 10 and 5 at W1 give a hint of 15.
        IReadOnlyList<StockLocationLine> at = store is null
            ? Array.Empty<StockLocationLine>()
            : line.Data.Locations.Where(location =>
                location.WarehouseCode == store.Code && location.Status == statusKey).ToList();
        var quantity = at.Sum(static location => location.Quantity);
        // A receipt shows a cost hint instead of a quantity. It offers the average only while
        // something is on hand and an average exists.
        QuantityHint.Text = form == StockForm.Receive
            ? line.Data.AverageCost is { } average && line.OnHand > decimal.Zero
                ? $"Leave the cost blank to use the average so far, ₹{average:N2} per {line.Uom}."
                : $"Nothing is on hand yet, so the cost per {line.Uom} is needed."
            : $"On hand{(statusKey == "available" ? string.Empty : " " + InventoryWords.StatusLabel(statusKey))} in {store?.Code ?? "the store"}: {StockLine.Quantity(quantity, line.Uom)}.";
        if (LotRow.Visibility == Visibility.Visible)
        {
            var lots = at.Where(static location => location.LotCode is { Length: > 0 }).Select(static location =>
                $"{location.LotCode} ({location.Quantity:#,##0.###})").ToArray();
            LotHint.Text = form == StockForm.Receive
                ? "The supplier's lot number. A new one is registered as it arrives."
                : lots.Length == 0
                    ? "No lot has stock here."
                    : "Lots here: " + string.Join(", ", lots);
            // One lot here is no choice: it is filled in.
            if (form != StockForm.Receive && at.Count == 1 && at[0].LotCode is { } onlyLot && LotInput.Text.Length == 0)
            {
                LotInput.Text = onlyLot;
            }
        }
    }

    /// <summary>Closes the form without posting anything.</summary>
    void OnFormCancel(object sender, RoutedEventArgs e)
    {
        CloseForm();
    }

    void CloseForm()
    {
        // Closing leaves the inputs as they are; OpenForm clears them when a form next opens.
        form = StockForm.None;
        FormCard.Visibility = Visibility.Collapsed;
    }

    async void OnFormSubmit(object sender, RoutedEventArgs e)
    {
        if (reader is not { } stock)
        {
            return;
        }
        if (ItemList.SelectedItem is not StockLine { ItemId: Guid item } line)
        {
            return;
        }
        // Undo and reorder level are handled before the store check, because neither needs a
        // store.
        if (form == StockForm.Undo)
        {
            await UndoAsync(stock, line);
            return;
        }
        if (form == StockForm.ReorderLevel)
        {
            await SetReorderLevelAsync(stock, line, item);
            return;
        }
        // A store without an id cannot be posted against.
        if (StoreInput.SelectedItem is not StoreChoice { Id: Guid store } chosen)
        {
            ShowWriteResult("Choose a store.", refused: true);
            return;
        }
        // The quantity follows the current culture's number format, with separators and a sign
        // allowed. Serial forms already hold the serial count here.
        if (!decimal.TryParse(QuantityInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var count))
        {
            ShowWriteResult(form == StockForm.Count
                ? "Enter the quantity you counted."
                : "Enter a quantity.", refused: true);
            return;
        }
        // Lot, serials, reference and reason are taken only from visible rows. A hidden row's
        // stale text is never sent, and a blank lot becomes null.
        var lot = LotRow.Visibility == Visibility.Visible && LotInput.Text.Trim() is { Length: > 0 } typedLot
            ? typedLot
            : null;
        var serials = SerialsRow.Visibility == Visibility.Visible ? SerialLines(SerialsInput.Text) : null;
        var reference = ReferenceRow.Visibility == Visibility.Visible ? ReferenceInput.Text.Trim() : null;
        var reason = ReasonRow.Visibility == Visibility.Visible ? ReasonInput.Text.Trim() : null;
        var source = FromStatusInput.SelectedItem as StatusChoice;
        NewMovement write;
        switch (form)
        {
            case StockForm.Receive:
                // A blank cost posts none. A negative or unreadable one is refused. Rupees become
                // paisa kept to four places: 12.345678 becomes 1234.5678.
                decimal? costPaisa = null;
                if (CostInput.Text.Trim().Length > 0)
                {
                    if (!decimal.TryParse(CostInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var costRupees)
                        || costRupees < decimal.Zero)
                    {
                        ShowWriteResult("Enter the cost in rupees, or leave it blank.", refused: true);
                        return;
                    }
                    costPaisa = decimal.Round(costRupees * 100m, 4);
                }
                // Each submit makes a new time-ordered movement id.
                write = new NewMovement(
                    Guid.CreateVersion7(), "receipt", store, item, count,
                    UnitCostMinor: costPaisa, LotCode: lot, Serials: serials,
                    SourceKind: "challan", SourceReference: reference);
                break;
            case StockForm.Issue:
                write = new NewMovement(
                    Guid.CreateVersion7(), "issue", store, item, count,
                    LotCode: lot, Serials: serials,
                    SourceKind: "work-order", SourceReference: reference);
                break;
            case StockForm.Transfer:
                // The destination must be a store with an id that differs from the source.
                if (ToStoreInput.SelectedItem is not StoreChoice { Id: Guid destination } || destination == store)
                {
                    ShowWriteResult("Choose a different store to move it to.", refused: true);
                    return;
                }
                write = new NewMovement(
                    Guid.CreateVersion7(), "transfer", store, item, count,
                    LotCode: lot, Serials: serials, ToWarehouseId: destination, SourceReference: reference);
                break;
            case StockForm.Release:
                // A release needs a source status and a different target status.
                if (source is null || ToStatusInput.SelectedItem is not StatusChoice releaseTo || releaseTo.Key == source.Key)
                {
                    ShowWriteResult("Choose where the quantity moves to.", refused: true);
                    return;
                }
                write = new NewMovement(
                    Guid.CreateVersion7(), "release", store, item, count,
                    LotCode: lot, Serials: serials, Status: source.Key, ToStatus: releaseTo.Key,
                    SourceKind: "iqc", SourceReference: reference);
                break;
            case StockForm.Count:
                // A count posts the difference from what this screen last read as available at the
                // store, for the typed lot if any. Example: 40 held and 37 counted posts −3.
                // Counting 40 posts nothing, closes the form and shows a matching note.
                var onHand = OnHandThere("available");
                var delta = count - onHand;
                if (delta == decimal.Zero)
                {
                    ShowWriteResult(
                        $"The count matches the ledger: {StockLine.Quantity(onHand, line.Uom)} in {chosen.Code}. Nothing to record.",
                        refused: false);
                    CloseForm();
                    return;
                }
                write = new NewMovement(
                    Guid.CreateVersion7(), "adjustment", store, item, delta,
                    LotCode: lot, SourceKind: "count", Reason: reason);
                break;
            // Scrap posts from the chosen source status.
            default:
                write = new NewMovement(
                    Guid.CreateVersion7(), "scrap", store, item, count,
                    LotCode: lot, Serials: serials, Status: source?.Key, Reason: reason);
                break;
        }
        // The submit button is disabled for the post and re-enabled in the finally, whatever
        // happens.
        FormSubmit.IsEnabled = false;
        try
        {
            var posted = await stock.PostMovementAsync(write);
            if (!posted.Ok)
            {
                var failure = posted.Failure!;
                var explained = InventoryWords.Describe(failure, line.Uom, chosen.Code);
                // For a shortfall, the screen adds what it last read at that store and status.
                // Example: " 3 are there now", or " 1 is there now" when exactly one.
                if (failure.Code == "inventory_insufficient_stock")
                {
                    // What this screen last read for the position, beside the refusal.
                    var heldThere = OnHandThere(form is StockForm.Release or StockForm.Scrap
                        ? source?.Key ?? "available"
                        : "available");
                    explained += $" {StockLine.Quantity(heldThere, line.Uom)} {(heldThere == decimal.One ? "is" : "are")} there now.";
                }
                ShowWriteResult(explained, refused: true, code: failure.Code);
                return;
            }
            // The saved movement is read back to word the outcome. If that read fails, "Recorded."
            // is shown.
            var saved = await stock.GetMovementAsync(posted.Value!.MovementId);
            ShowWriteResult(
                saved is { Ok: true, Value: not null } ? Worded(saved.Value, line) : "Recorded.",
                refused: false);
            CloseForm();
            // The whole stock is read again, so every figure and the line's movements reflect the
            // post.
            Load();
        }
        finally
        {
            FormSubmit.IsEnabled = true;
        }

        // The quantity the chosen store holds in the given status, for the typed lot if any.
        decimal OnHandThere(string status) => line.Data.Locations
            .Where(location => location.WarehouseCode == chosen.Code
                && location.Status == status
                && (lot is null || location.LotCode == lot))
            .Sum(static location => location.Quantity);
    }

    /// <summary>
    /// Posts the typed reorder level through the reader and repaints once the cell has
    /// answered. Zero clears the level; the cell refuses a second change on the same day.
    /// </summary>
    async Task SetReorderLevelAsync(
        IInventoryReader stock,
        StockLine line,
        Guid itemId)
    {
        // Without an entity nothing is posted and the form stays open.
        if (entity is not { } entityNow)
        {
            return;
        }
        // The level must parse in the current culture and be zero or more.
        if (!decimal.TryParse(QuantityInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var target)
            || target < decimal.Zero)
        {
            ShowWriteResult("Enter the level as a quantity, zero or more.", refused: true);
            return;
        }
        FormSubmit.IsEnabled = false;
        try
        {
            var write = await stock.SetReorderLevelAsync(entityNow.LegalEntityId, itemId, target);
            if (!write.Ok)
            {
                // The code inventory_value_invalid is worded as a second change on the same day.
                // Any other failure is worded by InventoryWords.
                ShowWriteResult(write.Failure!.Code == "inventory_value_invalid"
                    ? "The level was already changed today; a level changes at most once a day."
                    : InventoryWords.Describe(write.Failure!, line.Uom, "the store"),
                    refused: true, code: write.Failure!.Code);
                return;
            }
            ShowWriteResult(
                $"Reorder level for {line.Name} set to {StockLine.Quantity(target, line.Uom)} from today.", refused: false);
            CloseForm();
            Load();
        }
        finally
        {
            FormSubmit.IsEnabled = true;
        }
    }

    /// <summary>
    /// Posts the reversal of the line's last undoable movement, with the typed reason, then
    /// repaints once the cell has answered.
    /// </summary>
    async Task UndoAsync(IInventoryReader stock, StockLine line)
    {
        // The movement is chosen again at submit, so a change since the form opened is picked up.
        var undone = Undoable(line);
        var reason = ReasonInput.Text.Trim();
        if (undone?.MovementId is not { } active)
        {
            ShowWriteResult("Nothing of this item can be undone.", refused: true);
            return;
        }
        // A reason is required; a blank one is refused before anything is posted.
        if (reason.Length == 0)
        {
            ShowWriteResult("Say why, in a few words.", refused: true);
            return;
        }
        FormSubmit.IsEnabled = false;
        try
        {
            // The reversal is posted by movement id, with the typed reason.
            var write = await stock.ReverseMovementAsync(active, reason);
            if (!write.Ok)
            {
                ShowWriteResult(InventoryWords.Describe(write.Failure!, line.Uom, "the store"), refused: true, code: write.Failure!.Code);
                return;
            }
            ShowWriteResult(
                $"Undone the {undone.Kind.ToLower(CultureInfo.CurrentCulture)} of {undone.QuantityLabel} {line.Uom} on {undone.Date:dd MMM}. The stock of {line.Name} is as it was before it.",
                refused: false);
            CloseForm();
            Load();
        }
        finally
        {
            FormSubmit.IsEnabled = true;
        }
    }

    /// <returns>The screen's words for a recorded movement.</returns>
    static string Worded(MovementDetail detail, StockLine line)
    {
        // The quantity is shown without its sign, so issues and scraps read as positive amounts.
        var quantity = StockLine.Quantity(Math.Abs(detail.QuantityBase), line.Uom);
        var lot = detail.LotCode is { Length: > 0 } code ? " of lot " + code : string.Empty;
        // Only the adjustment keeps its sign, using a true minus for negatives: −3 becomes "−3"
        // and 2.5 becomes "+2.5". A release with no target status repeats the source status.
        // Unlisted kinds are named by InventoryWords.
        return detail.Kind switch
        {
            "receipt" =>
                $"Received {quantity} of {line.Name}{lot} into {detail.WarehouseCode}, {InventoryWords.StatusLabel(detail.Status)}.",
            "issue" =>
                $"Issued {quantity} of {line.Name}{lot} from {detail.WarehouseCode}.",
            "transfer" =>
                $"Moved {quantity} of {line.Name}{lot} from {detail.WarehouseCode} to {detail.ToWarehouseCode}.",
            "release" =>
                $"Released {quantity} of {line.Name}{lot} at {detail.WarehouseCode}: {InventoryWords.StatusLabel(detail.Status)} → {InventoryWords.StatusLabel(detail.ToStatus ?? detail.Status)}.",
            "adjustment" =>
                $"Count recorded: {detail.WarehouseCode} adjusted by {detail.QuantityBase.ToString("+#,##0.###;−#,##0.###", CultureInfo.CurrentCulture)} {line.Uom} of {line.Name}{lot}.",
            "scrap" =>
                $"Scrapped {quantity} of {line.Name}{lot} from {detail.WarehouseCode}.",
            _ => $"{InventoryWords.KindLabel(detail.Kind)} recorded: {quantity} of {line.Name}.",
        };
    }

    /// <summary>Puts an outcome at the top of the detail column, above the form.</summary>
    void ShowWriteResult(string message, bool refused, string? code = null)
    {
        // The outcome is drawn above the form, so the scroller returns to the top to show it.
        DetailScroller.ScrollToTop();
        WriteResult.Visibility = Visibility.Visible;
        WriteResult.Background = ChartPrimitives.Token(this, refused ? "WarnSoft" : "OkSoft");
        WriteResultText.Text = message;
        WriteResultText.Foreground = ChartPrimitives.Token(this, refused ? "Warn" : "Ok");
        // A cell code, when given, is kept in the tooltip, not in the message.
        WriteResult.ToolTip = code is null ? null : $"The cell's code: {code}";
    }

    /// <summary>One serial per non-empty line, in the order typed.</summary>
    static List<string> SerialLines(string text) => text
        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToList();
}
