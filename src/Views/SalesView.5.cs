/*
 * Looks up stock for a sales line's item in the selected store, then rewrites the line's hint and,
 * for lot- or serial-tracked items, may replace its lot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Fills the line's hint with the stock on hand in the chosen store and, for lot- or serial-tracked
    /// items, picks the lot holding the most.
    /// </summary>
    private async Task ShowStockHintAsync(SalesLineDraft draft, string? ordered, bool overwriteLot)
    {
        ItemChoice? item = draft.Item;
        // If the item, selected store, stock service or entity is missing, no lookup runs and the
        // hint is just the ordered text.
        if (item is null || StoreInput.SelectedItem is not StoreChoice store || stock is null || entity is null)
        {
            draft.Hint = ordered ?? string.Empty;
            return;
        }

        CellResult<IReadOnlyList<StockLocation>> result =
            await stock.ListLocationsAsync(entity.LegalEntityId, item.Id, CancellationToken.None);
        // A null value gives an empty list. Only locations in the chosen store with status
        // "available" and positive on-hand are kept.
        List<StockLocation> locations = (result.Value ?? Array.Empty<StockLocation>())
            .Where(location => location.WarehouseId == store.Id && location.Status == "available" && location.OnHand > 0)
            .ToList();
        decimal available = locations.Sum(location => location.OnHand);
        // A failed lookup gives an empty hint, so a failure is not shown as zero stock.
        string hint = !result.Ok
            ? string.Empty
            : available > 0
                ? string.Create(CultureInfo.CurrentCulture, $"{SalesWords.Quantity(available, item.Unit)} available in {store.Code}")
                : string.Create(CultureInfo.CurrentCulture, $"none available in {store.Code}");

        // A lot the user typed is kept unless overwriteLot is set.
        if ((item.TrackingMode is "lot" or "serial") && (overwriteLot || draft.Lot.Trim().Length == 0))
        {
            StockLocation? largest = locations
                .Where(location => !string.IsNullOrEmpty(location.LotCode))
                .OrderByDescending(location => location.OnHand)
                .FirstOrDefault();
            // Locations of 5 in lot A and 12 in lot B select lot B. If no location has a lot code,
            // the lot is cleared.
            draft.Lot = largest?.LotCode ?? string.Empty;
            if (largest is not null)
            {
                hint += string.Create(
                    CultureInfo.CurrentCulture,
                    $"  ·  lot {largest.LotCode} has {SalesWords.Quantity(largest.OnHand, item.Unit)}");
            }
        }

        // Empty parts are dropped, so the separator only appears when both parts exist.
        draft.Hint = string.Join("  ·  ", new[] { ordered, hint }.Where(part => !string.IsNullOrEmpty(part)));
    }
}
