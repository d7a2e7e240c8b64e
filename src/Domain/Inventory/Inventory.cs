/*
 * Declares two immutable records: one carrying the inputs for a stock movement, the other one
 * serial unit's current stock state.
 */
using System;
using System.Collections.Generic;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
namespace Dalvodor.Windows.ClientGate.Domain.Inventory;
/// <summary>
/// Only the first five fields are required; every other field defaults to null, so callers name
/// just the optional ones they set.
/// </summary>
public sealed record NewMovement(Guid MovementId, string Kind, Guid WarehouseId, Guid ItemId, decimal Quantity, string? UqcCode = null, decimal? UnitCostMinor = null, string? LotCode = null, IReadOnlyList<string>? Serials = null, string? Status = null, string? ToStatus = null, Guid? ToWarehouseId = null, DateOnly? BusinessDate = null, string? SourceKind = null, string? SourceReference = null, string? Reason = null, Guid? SerialModelAliasId = null);
/// <summary>
/// Lot, warehouse and last movement are nullable, so a serial unit may lack any of them.
/// </summary>
public sealed record StockSerial(Guid SerialUnitId, Guid ItemId, string ItemCode, string Serial, Guid? LotId, string? LotCode, Guid? WarehouseId, string? WarehouseCode, string Status, Guid? LastMovementId);
