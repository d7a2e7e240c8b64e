/*
 * Describes one bill preview line, linked to its source receipt line by ReceiptId and
 * ReceiptLineNo and to an item by ItemId, bound to camelCase JSON fields.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// Quantity and RateMinor are decimal, so they can hold fractions, while TaxableMinor and TaxMinor
/// are whole long amounts in minor units.
/// </summary>
public sealed record BillPreviewLine(
    [property: JsonPropertyName("lineNo")] int LineNo,
    [property: JsonPropertyName("receiptId")] Guid ReceiptId,
    [property: JsonPropertyName("receiptLineNo")] int ReceiptLineNo,
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("quantity")] decimal Quantity,
    [property: JsonPropertyName("uqcCode")] string UqcCode,
    [property: JsonPropertyName("rateMinor")] decimal RateMinor,
    [property: JsonPropertyName("taxRateBp")] int TaxRateBp,
    [property: JsonPropertyName("taxableMinor")] long TaxableMinor,
    [property: JsonPropertyName("taxMinor")] long TaxMinor);
