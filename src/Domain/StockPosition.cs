namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// Where one item's stock stands across the warehouses that hold
/// it. Built by <see cref="InventoryQueries"/> from a snapshot.
/// </summary>
/// <param name="Item">The item the position is for.</param>
/// <param name="OnHand">Total on hand across all warehouses, in
/// stock units.</param>
/// <param name="Value">Total cost value across all warehouses.</param>
/// <param name="Locations">The balance rows behind the totals,
/// ordered by warehouse code.</param>
public sealed record StockPosition(
    Item Item,
    decimal OnHand,
    decimal Value,
    IReadOnlyList<StockBalance> Locations)
{
    /// <summary>
    /// Stock as a share of the item's re-order level. A value of
    /// one means on hand sits exactly at the line a purchase
    /// should be raised at; below one is short. An item with no
    /// re-order level has no line to be short of, so it reports
    /// one throughout and is never flagged.
    /// </summary>
    public double Coverage =>
        Item.ReorderLevel == 0m ? 1d : (double)(OnHand / Item.ReorderLevel);

    /// <summary>
    /// Whether on-hand stock sits under the item's re-order
    /// level and a purchase line is due. False when the item
    /// carries no re-order level, since there is no line to
    /// fall under.
    /// </summary>
    public bool IsBelowReorder => Item.ReorderLevel > 0m && OnHand < Item.ReorderLevel;
}
