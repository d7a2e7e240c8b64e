namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>
/// Stock balance per (warehouse x item x lot), read from the server's JSON.
/// LotId and LotCode may be null.
/// </summary>
public sealed record StockLocation(
    [property: System.Text.Json.Serialization.JsonPropertyName("warehouseId")]
    System.Guid WarehouseId,
    [property: System.Text.Json.Serialization.JsonPropertyName("warehouseCode")]
    string WarehouseCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("warehouseName")]
    string WarehouseName,
    [property: System.Text.Json.Serialization.JsonPropertyName("siteId")]
    System.Guid SiteId,
    [property: System.Text.Json.Serialization.JsonPropertyName("legalEntityId")]
    System.Guid LegalEntityId,
    [property: System.Text.Json.Serialization.JsonPropertyName("itemId")]
    System.Guid ItemId,
    [property: System.Text.Json.Serialization.JsonPropertyName("itemCode")]
    string ItemCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("itemName")]
    string ItemName,
    [property: System.Text.Json.Serialization.JsonPropertyName("trackingMode")]
    string TrackingMode,
    [property: System.Text.Json.Serialization.JsonPropertyName("uqcCode")]
    string UqcCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("status")]
    string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("lotId")]
    System.Guid? LotId,
    [property: System.Text.Json.Serialization.JsonPropertyName("lotCode")]
    string? LotCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("onHand")]
    decimal OnHand,
    [property: System.Text.Json.Serialization.JsonPropertyName("lastMovementId")]
    System.Guid? LastMovementId);
