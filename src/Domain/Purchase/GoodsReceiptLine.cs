using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// One line of a goods receipt. A line is a flat row, not a typed aggregate.
/// </summary>
public sealed record GoodsReceiptLine(
    [property: JsonPropertyName("lineNo")] int LineNo,
    [property: JsonPropertyName("orderLineNo")] int? OrderLineNo,
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string? ItemCode,
    [property: JsonPropertyName("itemName")] string? ItemName,
    [property: JsonPropertyName("quantity")] decimal Quantity,
    [property: JsonPropertyName("uqcCode")] string? UqcCode,
    [property: JsonPropertyName("rateMinor")] decimal RateMinor,
    [property: JsonPropertyName("chargeShareMinor")] long ChargeShareMinor,
    [property: JsonPropertyName("lotCode")] string? LotCode,
    [property: JsonPropertyName("serials")] IReadOnlyList<string>? Serials,
    [property: JsonPropertyName("movementId")] Guid MovementId,
    // The reversing movement when the posting has been cancelled, else null.
    [property: JsonPropertyName("reversalMovementId")] Guid? ReversalMovementId,
    // The purchase bill that billed this line, else null.
    [property: JsonPropertyName("billedByBillId")] Guid? BilledByBillId,
    [property: JsonPropertyName("returnedQuantity")] decimal ReturnedQuantity);
