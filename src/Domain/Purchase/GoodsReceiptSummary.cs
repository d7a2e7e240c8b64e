/*
 * Immutable summary of one goods receipt that System.Text.Json reads and writes using the explicit
 * camelCase name on each property, so the JSON field names do not depend on the serializer's
 * naming policy.
 */
using System;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// The positional record compares by value across all twenty members. OrderId and OrderNumber are
/// the only nullable ones, so a receipt may carry no linked order. Charges and value are held as
/// long integers rather than decimals.
/// </summary>
public sealed record GoodsReceiptSummary(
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
    [property: JsonPropertyName("challanNumber")] string ChallanNumber,
    [property: JsonPropertyName("challanDate")] DateOnly ChallanDate,
    [property: JsonPropertyName("receivedOn")] DateOnly ReceivedOn,
    [property: JsonPropertyName("chargesMinor")] long ChargesMinor,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("lineCount")] int LineCount,
    [property: JsonPropertyName("valueMinor")] long ValueMinor,
    [property: JsonPropertyName("billed")] bool Billed,
    [property: JsonPropertyName("returned")] bool Returned,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);
