/*
 * Immutable records carry inventory movement data as JSON through System.Text.Json. Each property
 * is bound to an explicit camelCase name by JsonPropertyName, so renaming a C# property leaves the
 * wire format unchanged, while editing an attribute string changes it. MovementPage holds a list
 * of MovementSummary records plus a cursor string.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>
/// One movement row. The destination warehouse, destination status, lot, unit cost, source
/// reference, reason and both reversal links are nullable. Quantities are decimal, while ValueMinor
/// is a long and UnitCostMinor a nullable decimal.
/// </summary>
public sealed record MovementSummary(
    [property: JsonPropertyName("movementId")] Guid MovementId,
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("businessDate")] DateOnly BusinessDate,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("itemName")] string ItemName,
    [property: JsonPropertyName("warehouseId")] Guid WarehouseId,
    [property: JsonPropertyName("warehouseCode")] string WarehouseCode,
    [property: JsonPropertyName("toWarehouseId")] Guid? ToWarehouseId,
    [property: JsonPropertyName("toWarehouseCode")] string? ToWarehouseCode,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("toStatus")] string? ToStatus,
    [property: JsonPropertyName("lotId")] Guid? LotId,
    [property: JsonPropertyName("lotCode")] string? LotCode,
    [property: JsonPropertyName("quantityBase")] decimal QuantityBase,
    [property: JsonPropertyName("enteredQuantity")] decimal EnteredQuantity,
    [property: JsonPropertyName("enteredUqc")] string EnteredUqc,
    [property: JsonPropertyName("unitCostMinor")] decimal? UnitCostMinor,
    [property: JsonPropertyName("valueMinor")] long ValueMinor,
    [property: JsonPropertyName("sourceKind")] string SourceKind,
    [property: JsonPropertyName("sourceReference")] string? SourceReference,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("reversesMovementId")] Guid? ReversesMovementId,
    [property: JsonPropertyName("reversedByMovementId")] Guid? ReversedByMovementId,
    [property: JsonPropertyName("createdBySubject")] string CreatedBySubject);

/// <summary>
/// NextCursor is nullable, and nothing in this record parses or checks its contents.
/// </summary>
public sealed record MovementPage(
    [property: JsonPropertyName("movements")] IReadOnlyList<MovementSummary> Movements,
    [property: JsonPropertyName("nextCursor")] string? NextCursor);
