/*
 * Turns the stock summary, location list and movement register into one row per item, then draws
 * the inventory page from those rows: the sidebar of views, the value band with status tiles, the
 * subtitle or state note, and the action buttons. RenderAll runs these steps in a fixed order over
 * shared fields: lines, views, live, entity, failure, loading, readAt, the permission flags and
 * the write state. Views are rebuilt before filtering so the kept selection exists first. Actions
 * come last because they read the selected item. Refresh skips reloading while a write is busy or
 * unconfirmed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Services.Sql;
using Dalvodor.Windows.ClientGate.Shell;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Path = System.IO.Path;
using UserControl = System.Windows.Controls.UserControl;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Inventory and stock management for the shell.</summary>
public partial class InventoryView : UserControl
{
    // ---------------- building the workspace's shapes

    private static List<StockLineData> BuildLines(
        StockSummary summary,
        IReadOnlyList<StockLocation> locations,
        IReadOnlyList<MovementSummary> register,
        DateOnly asAt)
    {
        // Lookups return an empty sequence for an absent key, so an item with no locations or no
        // movements still gets a row, just with empty collections.
        var places = locations.ToLookup(l => l.ItemId);
        var movements = register.ToLookup(m => m.ItemId);
        var lines = new List<StockLineData>();
        foreach (var item in summary.Items)
        {
            // Sorted newest first by MovementId. The movement collection below keeps this order,
            // and LastUndoable depends on the first element being the latest.
            var own = movements[item.ItemId].OrderByDescending(m => m.MovementId).ToArray();
            // Only dated movements feed the weekly history and the net figure. Undated ones still
            // appear in the movement list, dated DateOnly.MinValue.
            var days = own.Where(m => m.MovementDate is not null)
                          .Select(m => (m.MovementDate!.Value, m.Quantity))
                          .ToArray();
            // Minor units become currency by dividing by 100m, so a ValueMinor of 123456 gives
            // 1234.56. Name falls back to the item code, UQC to "NOS" and reorder level to 0.
            // Locations sort ordinally by warehouse, then bin label, and null labels sort before
            // any text. An inward movement shows its destination warehouse, falling back to the
            // source warehouse.
            lines.Add(new StockLineData(
                item.ItemId, item.ItemCode, item.Name ?? item.ItemCode,
                item.CategoryKey, InventoryWords.CategoryLabel(item.CategoryKey),
                item.UqcCode ?? "NOS", null,
                item.TrackingMode, item.OnHand, item.Available, item.Quarantined, item.OnHold, item.Rejected,
                item.ValueMinor / 100m, item.AverageCostMinor / 100m, item.ReorderLevel ?? 0m,
                item.BelowReorder,
                new BulkObservableCollection<StockLocationLine>(
                    [.. places[item.ItemId].OrderBy(l => l.WarehouseCode, System.StringComparer.Ordinal)
                       .ThenBy(l => l.Bin?.BinLabel, System.StringComparer.Ordinal)
                       .Select(l => new StockLocationLine(
                           l.WarehouseCode, l.Bin?.BinLabel, l.Lot?.LotCode, l.Lot?.DateCode, l.OnHandQty))]),
                new BulkObservableCollection<MovementLine>(
                    [.. own.Select(m => new MovementLine(
                        m.MovementId, m.MovementDate ?? DateOnly.MinValue, m.Kind,
                        InventoryWords.KindLabel(m.Kind), m.ItemCode, m.ItemName ?? m.ItemCode,
                        m.Quantity, m.Direction,
                        m.Direction == "in" ? (m.ToWarehouseCode ?? m.WarehouseCode) : m.WarehouseCode,
                        m.LotCode, ReferenceOf(m), m.UserName, m.Reversed))]),
                StockHistory.Weekly(item.OnHand, days, asAt, 12),
                StockHistory.NetSince(days, asAt, 30)));
        }
        // Rows come back in the same order as summary.Items; the sort options are applied later by
        // the filter.
        return lines;
    }

    /// <summary>
    /// Picks one reference text in order of precedence: a source reference, with the lot appended
    /// when there is one; then a transfer route; then a status change; then the reason, lot or
    /// warehouse. For example, reference "GRN-7" with lot "L3" gives "GRN-7  ·  L3".
    /// </summary>
    private static string ReferenceOf(MovementSummary movement)
    {
        if (!string.IsNullOrEmpty(movement.SourceReference))
        {
            return string.IsNullOrEmpty(movement.LotCode)
                ? movement.SourceReference
                : $"{movement.SourceReference}  ·  {movement.LotCode}";
        }
        if (!string.IsNullOrEmpty(movement.ToWarehouseCode))
        {
            return $"{movement.WarehouseCode} → {movement.ToWarehouseCode}";
        }
        if (!string.IsNullOrEmpty(movement.ToStatus))
        {
            return $"{InventoryWords.StatusLabel(movement.Status)} → {InventoryWords.StatusLabel(movement.ToStatus)}";
        }
        return movement.Reason ?? movement.LotCode ?? movement.WarehouseCode;
    }

    /// <summary>
    /// The key switch has no Component arm, so components map to "other". The label switch below
    /// has no Consumable arm, so consumables reach its default.
    /// </summary>
    private static string SampleCategoryKey(ItemCategory category) => category switch
    {
        ItemCategory.Cell => "cell",
        ItemCategory.Bms => "pcba",
        ItemCategory.FinishedPack => "battery",
        ItemCategory.Consumable => "consumable",
        _ => "other",
    };

    private static string SampleCategoryLabel(ItemCategory category) => category switch
    {
        ItemCategory.Cell => "Cells",
        ItemCategory.Bms => "Boards",
        ItemCategory.Component => "Components",
        ItemCategory.FinishedPack => "Finished packs",
        _ => "Consumables",
    };

    /// <summary>
    /// Any kind not listed, including ones added to the enum later, is shown as "dispatch".
    /// </summary>
    private static string SampleKind(MovementKind kind) => kind switch
    {
        MovementKind.Receipt => "receipt",
        MovementKind.Issue => "issue",
        MovementKind.Completion => "completion",
        MovementKind.Transfer => "transfer",
        MovementKind.Adjustment => "adjustment",
        MovementKind.Scrap => "scrap",
        _ => "dispatch",
    };

    // ---------------- one card holding every reading

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // A theme change reruns the whole render so the glyph brushes are fetched again through
        // ChartPrimitives.Token.
        RenderAll();
    }

    /// <summary>
    /// BuildViews must run before ApplyFilter so the kept view is selected before filtering.
    /// RenderActions reads ItemList.SelectedItem, so it runs after the list has been filtered.
    /// </summary>
    private void RenderAll()
    {
        BuildViews();
        RenderInsight();
        RenderState();
        ApplyFilter();
        RenderActions();
    }

    private void BuildViews()
    {
        // "All items" is always first, which makes views[0] the fallback selection. Category views
        // follow, each label taken once by ordinal comparison and sorted for the current culture.
        var built = new List<StockView> { new("All items", "\uE71D", "Ink2", _ => true, true) };
        foreach (var category in lines.Select(l => l.CategoryLabel).Distinct(StringComparer.Ordinal)
                                      .OrderBy(c => c, StringComparer.CurrentCulture))
        {
            // When two category keys share a label, the look of the first row's key is used for
            // that view.
            var (glyph, brush, _) = Look(lines.First(l => l.CategoryLabel == category).CategoryKey);
            built.Add(new(category, glyph, brush, l => l.CategoryLabel == category, false));
        }
        built.Add(new("Below reorder", "\uE7BA", "Crit", l => l.IsBelowReorder, true));
        built.Add(new("Nothing on hand", "\uE894", "Warn", l => l.OnHand == 0, true));
        // The quarantine view exists only while some row has quarantined quantity. Open("In
        // quarantine") therefore finds nothing otherwise, which matches the tile below being shown
        // only when held > 0.
        if (lines.Any(l => l.Quarantined > 0))
        {
            built.Add(new("In quarantine", "\uE72E", "Warn", l => l.Quarantined > 0, true));
        }
        foreach (var view in built)
        {
            // Counts are computed once per build, so they change only on the next RenderAll.
            view.Count = lines.Count(view.Match);
            view.GlyphBrush = ChartPrimitives.Token(this, view.BrushKey);
        }
        // The selected view is kept by name across rebuilds. If its category has disappeared,
        // selection falls back to All items.
        var keep = (ViewList.SelectedItem as StockView)?.Name;
        views = built;
        ViewList.ItemsSource = views;
        ViewList.SelectedItem = views.Find(view => view.Name == keep) ?? views[0];
    }

    private void RenderInsight()
    {
        // Value sums every row whatever its status, as the band's tooltip states.
        var value = lines.Sum(l => l.Value);
        var low = lines.Count(l => l.IsBelowReorder);
        var bare = lines.Count(l => l.OnHand == 0);
        var held = lines.Count(l => l.Quarantined > 0);
        var warehouses = lines.SelectMany(l => l.Locations.Select(x => x.WarehouseCode))
                              .Distinct(StringComparer.Ordinal).Count();
        // "Items in stock" counts any non-zero OnHand, so negative balances are counted too.
        List<InsightItem> income =
        [
            new(lines.Count(l => l.OnHand != 0).ToString("N0", CultureInfo.CurrentCulture),
                "items in stock", TileTone.Neutral),
            new(warehouses.ToString("N0", CultureInfo.CurrentCulture),
                warehouses == 1 ? "store" : "stores", TileTone.Neutral)
        ];
        // The below-reorder tile is always shown, green at zero. Its click opens a view by name,
        // so the text must match the name given in BuildViews.
        income.Add(new(low.ToString("N0", CultureInfo.CurrentCulture), "below reorder",
            low == 0 ? TileTone.Good : TileTone.Bad,
            () => Open("Below reorder"), "Show the items that need buying"));
        if (held > 0)
        {
            income.Add(new(held.ToString("N0", CultureInfo.CurrentCulture), "awaiting inspection",
                TileTone.Warning,
                () => Open("In quarantine"), "Show the items with quantity in quarantine"));
        }
        if (bare > 0)
        {
            income.Add(new(bare.ToString("N0", CultureInfo.CurrentCulture), "with nothing on hand",
                TileTone.Warning, () => Open("Nothing on hand"), "Show the items that have run out"));
        }
        // Summary on the Left, status tiles on the Right, inline: no tile box to compete with the cards
        var summary = new DockPanel { LastChildFill = true };
        var figure = new StackPanel { Margin = new Thickness(0, 0, 22, 0) };
        figure.Children.Add(ChartPrimitives.Text(this, "Stock value", "RegisterLabel"));
        var amount = ChartPrimitives.Text(
            this,
            string.Create(CultureInfo.CurrentCulture, $"₹{value:N0}"),
            "StatValue");
        amount.FontSize = 21;
        amount.Margin = new Thickness(0, 3, 0, 0);
        figure.Children.Add(amount);
        DockPanel.SetDock(figure, Dock.Left);
        summary.Children.Add(figure);
        var strip = InsightStrip.Build(this, income);
        strip.Margin = new Thickness(0);
        strip.VerticalAlignment = VerticalAlignment.Center;
        summary.Children.Add(strip);
        var band = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 10, 0, 13),
            ToolTip = string.Create(CultureInfo.CurrentCulture,
                $"{movementsThisMonth:N0} stock movements this month. Stock value includes all on-hand statuses."),
        };
        band.SetResourceReference(Border.BorderBrushProperty, "Line");
        band.Child = summary;
        // The host is cleared first so each render replaces the band instead of stacking another
        // one.
        InsightHost.Children.Clear();
        InsightHost.Children.Add(band);
    }

    private void RenderState()
    {
        // Refresh is offered only in live mode; sample data has nothing to reread.
        RefreshButton.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        if (!live)
        {
            SubtitleText.Text = string.Create(CultureInfo.CurrentCulture,
                $"What is on hand, where, and what needs buying  ·  valued as at {asAt:dd MMM yyyy}  ·  generated sample data, no server");
            StateNote.Visibility = Visibility.Collapsed;
            return;
        }
        var entityName = entity?.EntityName ?? "no legal entity chosen";
        // Without an entity there is nothing to read, so the note asks for one and the later
        // branches are skipped.
        if (entity is null)
        {
            SubtitleText.Text = "What is on hand, where, and what needs buying";
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = "Choose a legal entity to see its stock.";
            return;
        }
        // An empty page would say this cell holds no stock at all, which is not what an
        // unanswered query means.
        if (failure is not null && lines.Count == 0)
        {
            SubtitleText.Text = string.Create(CultureInfo.CurrentCulture,
                $"What is on hand, where, and what needs buying  ·  {entityName}");
            StateNote.Visibility = Visibility.Visible;
            StateNote.Text = failure.IsRefusal
                ? string.Create(CultureInfo.CurrentCulture,
                    $"The cell refused to answer: {InventoryWords.Describe(failure, "unit", "the store")}")
                : string.Create(CultureInfo.CurrentCulture,
                    $"The cell could not be read: {failure.Detail}");
            return;
        }
        // A read is still happening and none has come back good: hold the page
        // as one unit and say so plainly. Saying only "read …" would read as
        // though a screen of zeros had just been counted.
        if (loading && readAt is null)
        {
            SubtitleText.Text = string.Create(CultureInfo.CurrentCulture,
                $"What is on hand, where, and what needs buying  ·  {entityName}  ·  reading the cell…");
            StateNote.Visibility = Visibility.Collapsed;
            return;
        }
        // Reached with some rows read. A failure here means a partial read: the rows stay on
        // screen and the note explains what is missing.
        SubtitleText.Text = string.Create(CultureInfo.CurrentCulture,
            $"What is on hand, where, and what needs buying  ·  {entityName}  ·  read from the cell at {readAt?.ToLocalTime():HH:mm:ss}");
        StateNote.Visibility = failure is null ? Visibility.Collapsed : Visibility.Visible;
        if (failure is { } partial)
        {
            StateNote.Text = string.Create(CultureInfo.CurrentCulture,
                $"Part of the stock could not be read: {partial.Detail}");
        }
    }

    private void RenderActions()
    {
        // Every per-line action needs a selected row, so each enable below starts from this flag.
        bool haveLine = ItemList.SelectedItem is StockLine;
        RecordButton.IsEnabled = haveLine && CanReceiveStock;
        MovementsButton.IsEnabled = haveLine;
        CopyCodeButton.IsEnabled = haveLine;
        // The record cluster needs live mode, an entity, and at least one of write or adjust
        // permission.
        RecordActions.Visibility = live && entity is not null && (canWrite || canAdjust)
            ? Visibility.Visible : Visibility.Collapsed;
        // Adjust permission reveals the per-line stock-control cluster.
        StockControls.Visibility = live && entity is not null && canAdjust
            ? Visibility.Visible : Visibility.Collapsed;
        // In sample mode, or with no entity, the record button stays visible; it is hidden only
        // for a live entity without write permission.
        RecordButton.Visibility = live && entity is not null && !canWrite ? Visibility.Collapsed : Visibility.Visible;
        foreach (var button in new[] { ReceiveButton, IssueButton, TransferButton, ReleaseButton })
        {
            // The loop sets the release button like the others, but a selected row overrides its
            // visibility and enable state below.
            button.Visibility = canWrite ? Visibility.Visible : Visibility.Collapsed;
            button.IsEnabled = haveLine;
        }
        foreach (var button in new[] { CountButton, ScrapButton, UndoButton, ReorderLevelButton })
        {
            button.Visibility = canAdjust ? Visibility.Visible : Visibility.Collapsed;
            button.IsEnabled = haveLine;
        }
        if (ItemList.SelectedItem is StockLine line)
        {
            // Release needs some held quantity in any non-available status; for example 0
            // quarantined, 2 on hold and 0 rejected enables it.
            ReleaseButton.IsEnabled = line.Data.Quarantined + line.Data.OnHold + line.Data.Rejected > 0;
            // A release with nothing to release is not offered at all.
            ReleaseButton.Visibility = canWrite && ReleaseButton.IsEnabled
                ? Visibility.Visible : Visibility.Collapsed;
            // Undo is offered only when the newest movement is undoable, as LastUndoable decides.
            UndoButton.IsEnabled = Undoable(line) is not null;
        }
        // This overrides the loop's haveLine-only enable, because receiving also needs
        // CanReceiveStock.
        ReceiveButton.IsEnabled = ReceiveMenuItem.IsEnabled = haveLine && CanReceiveStock;
        // The controls are hidden or shown, not rebuilt, so the disabled ones say why
        RecordButton.ToolTip = ReceiveButton.ToolTip = ReceiveRequested is not null && !canViewPurchases
            ? "Receiving a delivery opens Purchases and needs permission to view purchases. Ask your company administrator."
            : null;
        // Busy state is applied last because the enables above would otherwise unlock buttons
        // while a write is in flight or unconfirmed.
        if (writeBusy || movementAttempt.Unconfirmed)
        {
            SetWriteBusy(writeBusy);
        }
    }

    /// <summary>
    /// The latest movement, when it may be undone: recorded, not already
    /// reversed, and not itself a reversal.
    /// </summary>
    private static MovementLine? Undoable(StockLine line)
    {
        return LastUndoable(line.Data.Movements);
    }

    internal static MovementLine? LastUndoable(IReadOnlyList<MovementLine> movements)
    {
        // Only the first element is examined. If the newest movement is reversed, is a reversal,
        // or has no id, the result is null even when older movements could be undone. An empty
        // list also gives null.
        return movements is [{ MovementId: not null, Reversed: false, KindKey: not "reversal" } last, ..] ? last : null;
    }

    private void Open(string viewName)
    {
        // Names must match exactly. An unknown name leaves the current view selected.
        var view = views.Find(candidate => candidate.Name == viewName);
        if (view is not null)
        {
            ViewList.SelectedItem = view;
        }
    }

    private void OnViewChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();
    private void OnSortChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    /// <summary>Reads again while no write is in flight; otherwise the recorded result stands.</summary>
    public void Refresh()
    {
        // While a write is busy or unconfirmed, a reload could replace rows the write has not yet
        // settled, so the call returns without reading.
        if (writeBusy || movementAttempt.Unconfirmed)
        {
            return;
        }
        Load();
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => Refresh();
}
