using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>One supplier-bill line — a row of a bill.</summary>
public sealed record SupplierBillLine(
 [property: JsonPropertyName("lineNo")] int LineNo,
 [property: JsonPropertyName("receiptId")] Guid ReceiptId,
 [property: JsonPropertyName("receiptNumber")] string ReceiptNumber,
 [property: JsonPropertyName("receiptLineNo")] int ReceiptLineNo,
 [property: JsonPropertyName("itemId")] Guid ItemId,
 [property: JsonPropertyName("itemCode")] string ItemCode,
 [property: JsonPropertyName("itemName")] string ItemName,
 [property: JsonPropertyName("quantity")] decimal Quantity,
 [property: JsonPropertyName("uqcCode")] string UqcCode,
 [property: JsonPropertyName("rateMinor")] decimal RateMinor,
 [property: JsonPropertyName("taxRateBp")] int TaxRateBp,
 [property: JsonPropertyName("taxableMinor")] long TaxableMinor,
 [property: JsonPropertyName("taxMinor")] long TaxMinor);
