/*
 * Immutable item record bound to JSON by System.Text.Json attributes. It groups the current
 * revision, units, aliases and typed attributes of one item, plus its state and an optional
 * inactive-from date.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

public sealed record Item(
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("categoryKey")] string CategoryKey,
    [property: JsonPropertyName("trackingMode")] string TrackingMode,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("inactiveFrom")] DateOnly? InactiveFrom,
    [property: JsonPropertyName("currentRevision")] ItemRevision CurrentRevision,
    [property: JsonPropertyName("units")] IReadOnlyList<ItemUnit> Units,
    [property: JsonPropertyName("aliases")] IReadOnlyList<ItemAlias> Aliases,
    [property: JsonPropertyName("attributes")] ItemAttributes Attributes)
{
    /// <summary>
    /// Ordinal comparison is case-sensitive, so only the exact string "active" counts: "Active" or
    /// a null State gives false.
    /// </summary>
    public bool IsActive => string.Equals(State, "active", StringComparison.Ordinal);
}
