using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// One hand-billed line — a service, freight, an installation charge — raised without a SKU.
/// Mirrors the server's wire shape (camelCase) so the projection round-trips.
/// </summary>
public sealed record InvoiceNonStockLine(
    [property: JsonPropertyName("lineNo")] int LineNo,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("hsnSacCode")] string? HsnSacCode,
    [property: JsonPropertyName("quantity")] decimal Quantity,
    [property: JsonPropertyName("uqcCode")] string? UqcCode,
    [property: JsonPropertyName("rateMinor")] decimal RateMinor,
    [property: JsonPropertyName("taxableMinor")] long TaxableMinor,
    [property: JsonPropertyName("taxRateBp")] int TaxRateBp,
    [property: JsonPropertyName("cgstMinor")] long CgstMinor,
    [property: JsonPropertyName("sgstMinor")] long SgstMinor,
    [property: JsonPropertyName("igstMinor")] long IgstMinor,
    [property: JsonPropertyName("zeroRateReason")] string? ZeroRateReason)
{
    /// <summary> GST charged on this line across every head — CGST + SGST + IGST. </summary>
    public long TaxMinor
        => checked(CgstMinor + SgstMinor + IgstMinor);
}
