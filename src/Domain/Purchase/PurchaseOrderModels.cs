using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// One line of a supplier purchase order — the item being bought, the quantity
/// ordered, and the rate agreed with the supplier.
/// </summary>
/// <param name="LineNo">Human-visible 1-based position within the order.</param>
/// <param name="ItemId">The billable item being bought.</param>
/// <param name="ItemCode">Snapshotted item code.</param>
/// <param name="ItemName">Snapshotted item name / title.</param>
/// <param name="Quantity">Quantity ordered.</param>
/// <param name="UqcCode">Snapshotted unit-of-quantity short code.</param>
/// <param name="RateMinor">Agreed per-unit rate in paise.</param>
/// <param name="ReceivedQuantity">Quantity already received against this line (readback only).</param>
/// <param name="ListRateMinor">List rate before discount, in paise.</param>
/// <param name="DiscountBp">Line discount in basis points.</param>
/// <param name="TaxRateBp">Pinned GST rate in basis points, or <c>null</c> when none is recorded.</param>
/// <param name="HsnCode">The HSN / SAC code of the line, when provided.</param>
public sealed record PurchaseOrderLine(
    [property: JsonPropertyName("lineNo")] int LineNo,
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("itemName")] string ItemName,
    [property: JsonPropertyName("quantity")] decimal Quantity,
    [property: JsonPropertyName("uqcCode")] string UqcCode,
    [property: JsonPropertyName("rateMinor")] decimal RateMinor,
    [property: JsonPropertyName("receivedQuantity")] decimal ReceivedQuantity,
    [property: JsonPropertyName("listRateMinor")] decimal? ListRateMinor = null,
    [property: JsonPropertyName("discountBp")] int DiscountBp = 0,
    [property: JsonPropertyName("taxRateBp")] int? TaxRateBp = null,
    [property: JsonPropertyName("hsnCode")] string? HsnCode = null);

/// <summary>
/// A supplier purchase order with its lines and a headline total — the wire shape
/// of a purchase-order read and of a save round-trip.
/// </summary>
/// <param name="OrderId">External opaque handle of the order.</param>
/// <param name="Number">The human-visible order number.</param>
/// <param name="LegalEntityId">The legal entity that placed the order.</param>
/// <param name="SupplierId">The supplier the order is placed with.</param>
/// <param name="SupplierCode">Snapshotted supplier code.</param>
/// <param name="SupplierName">Snapshotted supplier name.</param>
/// <param name="OrderedOn">The date the order was raised (calendar date).</param>
/// <param name="ExpectedOn">Expected-delivery date (calendar date).</param>
/// <param name="State">The order's state.</param>
/// <param name="Notes">Free-text notes, when any.</param>
/// <param name="CloseReason">Human rationale recorded when the order was closed.</param>
/// <param name="TotalMinor">Headline total in paise.</param>
/// <param name="ReceivedMinor">Amount already received against this order.</param>
/// <param name="CreatedBySubject">Who created the order.</param>
/// <param name="CreatedAt">Instant the order was created.</param>
/// <param name="Lines">The order's lines.</param>
/// <param name="DeliverToWarehouseId">The warehouse this stock is to land in.</param>
/// <param name="DeliverToWarehouseCode">Snapshotted warehouse code.</param>
/// <param name="SupplierReference">The supplier's own reference on the order.</param>
public sealed record PurchaseOrderDetail(
    [property: JsonPropertyName("orderId")] Guid OrderId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("supplierId")] Guid SupplierId,
    [property: JsonPropertyName("supplierCode")] string SupplierCode,
    [property: JsonPropertyName("supplierName")] string SupplierName,
    [property: JsonPropertyName("orderedOn")] DateOnly OrderedOn,
    [property: JsonPropertyName("expectedOn")] DateOnly? ExpectedOn,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("closeReason")] string? CloseReason,
    [property: JsonPropertyName("totalMinor")] long TotalMinor,
    [property: JsonPropertyName("receivedMinor")] long ReceivedMinor,
    [property: JsonPropertyName("createdBySubject")] string CreatedBySubject,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("lines")] IReadOnlyList<PurchaseOrderLine> Lines,
    [property: JsonPropertyName("deliverToWarehouseId")] Guid? DeliverToWarehouseId = null,
    [property: JsonPropertyName("deliverToWarehouseCode")] string? DeliverToWarehouseCode = null,
    [property: JsonPropertyName("supplierReference")] string? SupplierReference = null);
