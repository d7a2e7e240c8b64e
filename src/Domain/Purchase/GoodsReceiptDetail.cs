using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// One receipt with its lines.
/// </summary>
public sealed record GoodsReceiptDetail(
    [property: JsonPropertyName("receiptId")] Guid ReceiptId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("supplierId")] Guid SupplierId,
    [property: JsonPropertyName("supplierCode")] string SupplierCode,
    [property: JsonPropertyName("supplierName")] string SupplierName,
    [property: JsonPropertyName("orderId")] Guid? OrderId,
    [property: JsonPropertyName("orderNumber")] string? OrderNumber,
    [property: JsonPropertyName("warehouseId")] Guid WarehouseId,
    [property: JsonPropertyName("warehouseCode")] string WarehouseCode,
    [property: JsonPropertyName("challanNumber")] string? ChallanNumber,
    [property: JsonPropertyName("challanDate")] DateOnly ChallanDate,
    [property: JsonPropertyName("receivedOn")] DateOnly ReceivedOn,
    [property: JsonPropertyName("chargesMinor")] long ChargesMinor,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("reversedAt")] DateTimeOffset? ReversedAt,
    [property: JsonPropertyName("reversalReason")] string? ReversalReason,
    [property: JsonPropertyName("valueMinor")] long ValueMinor,
    [property: JsonPropertyName("createdBySubject")] string CreatedBySubject,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("lines")] IReadOnlyList<GoodsReceiptLine> Lines,
    [property: JsonPropertyName("transporter")] string? Transporter = null,
    [property: JsonPropertyName("vehicleNumber")] string? VehicleNumber = null,
    [property: JsonPropertyName("ewayBillNumber")] string? EwayBillNumber = null);
