using System;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// One warehouse of the local site Cell, as read from the Cell's warehouse catalog.
/// </summary>
public sealed record Warehouse(
    [property: JsonPropertyName("warehouseId")] Guid WarehouseId,
    [property: JsonPropertyName("siteId")] Guid SiteId,
    [property: JsonPropertyName("siteCode")] string SiteCode,
    [property: JsonPropertyName("warehouseCode")] string WarehouseCode,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("inactiveFrom")] DateOnly? InactiveFrom);
