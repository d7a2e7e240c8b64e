/*
 * Holds one line of a sales return as an immutable record, serialized under the camelCase names
 * given in its attributes.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// The property: target places each JsonPropertyName on the generated property, where
/// System.Text.Json looks for it; without that target the attribute would stay on the constructor
/// parameter.
/// </summary>
public sealed record SalesReturnLine(
    [property: JsonPropertyName("lineNo")] int LineNo,
    [property: JsonPropertyName("invoiceLineNo")] int InvoiceLineNo,
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("itemName")] string ItemName,
    [property: JsonPropertyName("quantity")] decimal Quantity,
    [property: JsonPropertyName("uqcCode")] string UqcCode,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("taxableMinor")] long TaxableMinor,
    [property: JsonPropertyName("taxMinor")] long TaxMinor,
    [property: JsonPropertyName("movementId")] Guid MovementId);
