using System;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

// One tax line of an invoice preview. bp = basis points
// (1800 = 18% GST). UQC = GST Unit Quantity Code (NOS/KGS/MTR/...).
public sealed record InvoicePreviewLine(
    [property: JsonPropertyName("lineNo")]        int LineNo,
    [property: JsonPropertyName("orderLineNo")]   int? OrderLineNo,
    [property: JsonPropertyName("itemId")]        Guid ItemId,
    [property: JsonPropertyName("hsnSacCode")]    string HsnSacCode,
    [property: JsonPropertyName("quantity")]      decimal Quantity,
    [property: JsonPropertyName("uqcCode")]       string UqcCode,
    [property: JsonPropertyName("rateMinor")]     decimal RateMinor,
    [property: JsonPropertyName("taxableMinor")]  long TaxableMinor,
    [property: JsonPropertyName("taxRateBp")]     int TaxRateBp,
    [property: JsonPropertyName("cgstMinor")]     long CgstMinor,
    [property: JsonPropertyName("sgstMinor")]     long SgstMinor,
    [property: JsonPropertyName("igstMinor")]     long IgstMinor,
    [property: JsonPropertyName("zeroRateReason")] string ZeroRateReason);
