/*
 * Holds a bill preview's totals in minor currency units, bound to camelCase JSON field names, with
 * the per-line breakdown in Lines.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

public sealed record BillPreview(
    [property: JsonPropertyName("taxableMinor")] long TaxableMinor,
    [property: JsonPropertyName("cgstMinor")] long CgstMinor,
    [property: JsonPropertyName("sgstMinor")] long SgstMinor,
    [property: JsonPropertyName("igstMinor")] long IgstMinor,
    [property: JsonPropertyName("roundOffMinor")] long RoundOffMinor,
    [property: JsonPropertyName("totalMinor")] long TotalMinor,
    [property: JsonPropertyName("lines")] IReadOnlyList<BillPreviewLine> Lines)
{
    /// <summary>
    /// The total tax is the sum of the three tax parts, for example 900 + 900 + 0 gives 1800;
    /// checked makes an overflow throw OverflowException instead of wrapping.
    /// </summary>
    public long TaxMinor => checked(CgstMinor + SgstMinor + IgstMinor);
}
