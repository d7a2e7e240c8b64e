using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>
/// One inventory movement (ledger row) as the server returns it;
/// <see cref="Serials"/> are the serials recorded for it.
/// </summary>
public sealed record MovementDetail(
    [property: JsonPropertyName("movementId")] Guid MovementId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("businessDate")] DateOnly BusinessDate,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("itemName")] string ItemName,
    [property: JsonPropertyName("warehouseCode")] string WarehouseCode,
    [property: JsonPropertyName("toWarehouseCode")] string? ToWarehouseCode,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("toStatus")] string? ToStatus,
    [property: JsonPropertyName("lotCode")] string? LotCode,
    [property: JsonPropertyName("quantityBase")] decimal QuantityBase,
    [property: JsonPropertyName("enteredQuantity")] decimal EnteredQuantity,
    [property: JsonPropertyName("enteredUqc")] string EnteredUqc,
    [property: JsonPropertyName("valueMinor")] long ValueMinor,
    [property: JsonPropertyName("sourceReference")] string? SourceReference,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("serials")] IReadOnlyList<string> Serials);

/// <summary>
/// A lot along with how much it still holds, as the server returns it.
/// </summary>
public sealed record StockLot(
    [property: JsonPropertyName("lotId")] Guid LotId,
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("lotCode")] string LotCode,
    [property: JsonPropertyName("supplierLotReference")] string? SupplierLotReference,
    [property: JsonPropertyName("manufacturedOn")] DateOnly? ManufacturedOn,
    [property: JsonPropertyName("expiresOn")] DateOnly? ExpiresOn,
    [property: JsonPropertyName("onHand")] decimal OnHand,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);
