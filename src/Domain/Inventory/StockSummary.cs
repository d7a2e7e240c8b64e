namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

using System.Text.Json.Serialization;

/// <summary>
/// Roll-up of stock for one legal entity: headline figures plus the per-item rows.
/// </summary>
/// <param name="LegalEntityId">Company the figures cover.</param>
/// <param name="TotalValueMinor">Book value of on-hand stock, integer minor units.</param>
/// <param name="ItemsInStock">Distinct inventory items with any on-hand quantity.</param>
/// <param name="BelowReorder">Items whose position fell to or under their reorder level.</param>
/// <param name="WithQuarantine">Items holding quantity in quarantine.</param>
/// <param name="Items">One row per inventory item.</param>
public sealed record StockSummary(
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("totalValueMinor")] long TotalValueMinor,
    [property: JsonPropertyName("itemsInStock")] int ItemsInStock,
    [property: JsonPropertyName("belowReorder")] int BelowReorder,
    [property: JsonPropertyName("withQuarantine")] int WithQuarantine,
    [property: JsonPropertyName("items")] IReadOnlyList<ItemStock> Items);

/// <summary>
/// Stock position and value for one item, rolled up across all warehouses.
/// </summary>
/// <remarks>
/// Quantities are modelled as <see cref="decimal"/>.
/// <see cref="AverageCostMinor"/> and <see cref="ReorderLevel"/> are null when there is
/// no value for them.
/// </remarks>
public sealed record ItemStock(
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("categoryKey")] string CategoryKey,
    [property: JsonPropertyName("trackingMode")] string TrackingMode,
    [property: JsonPropertyName("uqcCode")] string UqcCode,
    [property: JsonPropertyName("onHand")] decimal OnHand,
    [property: JsonPropertyName("available")] decimal Available,
    [property: JsonPropertyName("quarantined")] decimal Quarantined,
    [property: JsonPropertyName("onHold")] decimal OnHold,
    [property: JsonPropertyName("rejected")] decimal Rejected,
    [property: JsonPropertyName("valueMinor")] long ValueMinor,
    [property: JsonPropertyName("averageCostMinor")] decimal? AverageCostMinor,
    [property: JsonPropertyName("reorderLevel")] decimal? ReorderLevel,
    [property: JsonPropertyName("belowReorder")] bool BelowReorder,
    [property: JsonPropertyName("warehouseCount")] int WarehouseCount,
    [property: JsonPropertyName("lastMovementAt")] DateTimeOffset? LastMovementAt);
