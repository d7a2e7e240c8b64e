/*
 * Holds one brand read from JSON, each property bound to its camel-case key, with InactiveFrom
 * nullable.
 */
using System;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// One row of <c>ITEM.ITEM_BRAND</c>, wire-shaped by <c>GET /api/masters/brands</c>.
/// </summary>
public sealed record Brand(
    [property: JsonPropertyName("brandId")] Guid BrandId,
    [property: JsonPropertyName("brandCode")] string BrandCode,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("inactiveFrom")] DateOnly? InactiveFrom)
{
    /// <summary>
    /// Replaces the record's default listing of every property with Name alone, so converting a
    /// brand to text shows just its name.
    /// </summary>
    public override string ToString() => Name;
}
