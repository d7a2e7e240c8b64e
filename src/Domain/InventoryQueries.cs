namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// Reads against a snapshot that hold no state.
/// </summary>
public static class InventoryQueries
{
    /// <summary>
    /// Every catalogue item with its on-hand position, one
    /// <see cref="StockPosition"/> each. Items come from the
    /// catalogue rather than from the balances, so a catalogue
    /// entry nothing has been received against still appears with
    /// zero rather than going unreported. Items are in the
    /// snapshot's own order.
    /// </summary>
    /// <param name="snapshot">The version to report from.</param>
    public static IReadOnlyList<StockPosition> Positions(TenantSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A code with no balance rows looks up to an empty sequence, so its item sums to zero on
        // hand and zero value. Codes compare ordinally, so codes differing only in case are
        // separate items.
        var byItem = snapshot.StockBalances.ToLookup(balance => balance.ItemCode, StringComparer.Ordinal);

        var balances = new List<StockPosition>();

        balances.AddRange(
            from item in snapshot.Items
            let locations = byItem[item.Code].OrderBy(balance => balance.WarehouseCode, StringComparer.Ordinal).ToArray()
            select new StockPosition(
                item,
                locations.Sum(balance => balance.Quantity),
                locations.Sum(balance => balance.Value),
                locations));

        return new Boundaries.BoundaryList<StockPosition>(balances);
    }

    /// <summary>
    /// The total cost value of on-hand stock across every item.
    /// </summary>
    /// <param name="positions">Positions built by
    /// <see cref="Positions"/> from the snapshot.</param>
    public static decimal StockValue(IReadOnlyList<StockPosition> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);

        return positions.Sum(position => position.Value);
    }

    /// <summary>
    /// The items whose on-hand position sits under their re-order
    /// level. Most-starved first, so the first row is the line to
    /// act on; an item with no re-order level is never flagged.
    /// </summary>
    /// <param name="positions">Positions built by
    /// <see cref="Positions"/> from the snapshot.</param>
    public static IReadOnlyList<StockPosition> BelowReorder(IReadOnlyList<StockPosition> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);

        var below = new List<StockPosition>();

        // Coverage is never a division by zero here, since only items with a positive re-order
        // level pass the filter. Example: 5 on hand against a level of 20 gives 0.25 and sorts
        // ahead of 15 against 20 at 0.75. The sort is stable, so ties keep the snapshot order.
        below.AddRange(positions.Where(position => position.IsBelowReorder).OrderBy(position => position.Coverage));

        return new Boundaries.BoundaryList<StockPosition>(below);
    }

    /// <summary>
    /// Every movement recorded against one item across the whole
    /// snapshot, newest date first.
    /// </summary>
    /// <param name="snapshot">The version to read from.</param>
    /// <param name="itemCode">Item to read movements for.</param>
    public static IReadOnlyList<StockMovement> MovementsFor(TenantSnapshot snapshot, string itemCode)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(itemCode);

        var movements = new List<StockMovement>();

        // The sort is stable, so movements on the same date keep their snapshot order.
        movements.AddRange(
            from movement in snapshot.StockMovements
            where string.Equals(movement.ItemCode, itemCode, StringComparison.Ordinal)
            orderby movement.Date descending
            select movement);

        return new Boundaries.BoundaryList<StockMovement>(movements);
    }
}
