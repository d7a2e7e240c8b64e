using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>A purchase return line.</summary>
/// <param name="LineNo">The line number.</param>
/// <param name="ReceiptLineNo">The receipt line number.</param>
/// <param name="ItemId">The unique item identifier.</param>
/// <param name="ItemCode">The item code.</param>
/// <param name="ItemName">The item name.</param>
/// <param name="Quantity">The quantity returned.</param>
/// <param name="UqcCode">The UQC code.</param>
/// <param name="RateMinor">The rate in minor units.</param>
/// <param name="MovementId">The unique movement identifier.</param>
public sealed record PurchaseReturnLine(
    [property: JsonPropertyName("lineNo")] int LineNo,
    [property: JsonPropertyName("receiptLineNo")] int ReceiptLineNo,
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("itemName")] string ItemName,
    [property: JsonPropertyName("quantity")] decimal Quantity,
    [property: JsonPropertyName("uqcCode")] string UqcCode,
    [property: JsonPropertyName("rateMinor")] decimal RateMinor,
    [property: JsonPropertyName("movementId")] Guid MovementId);
