/*
 * Immutable inventory records whose properties are bound to camelCase JSON names for
 * System.Text.Json, plus a filter with defaults for querying movements.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>
/// ValidTo is nullable while ValidFrom is required.
/// </summary>
public sealed record ReorderPolicy(
    [property: JsonPropertyName("policyId")] Guid PolicyId,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("reorderLevel")] decimal ReorderLevel,
    [property: JsonPropertyName("validFrom")] DateOnly ValidFrom,
    [property: JsonPropertyName("validTo")] DateOnly? ValidTo);

/// <summary>
/// Carries only the identifier of the posted movement.
/// </summary>
public sealed record MovementPosted(
    [property: JsonPropertyName("movementId")] Guid MovementId);

public sealed record ReorderPolicyCreated(
    [property: JsonPropertyName("policyId")] Guid PolicyId);

/// <summary>
/// Unlike the other records, carries no JSON name attributes; every criterion defaults to null and
/// Limit to 50.
/// </summary>
public sealed record MovementFilter(
    Guid? LegalEntityId = null,
    Guid? ItemId = null,
    Guid? WarehouseId = null,
    string? Kind = null,
    int Limit = 50,
    string? Cursor = null);
