/*
 * Immutable record holding an invoice preview: amounts in minor currency units, tax split, series,
 * dates and the customer's credit position, with JSON property names fixed by attributes. Two
 * computed properties derive total tax and how far exposure after the invoice exceeds the credit
 * limit.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>The result of previewing an invoice: totals, tax split, credit effect.</summary>
public sealed record InvoicePreview(
    [property: JsonPropertyName("taxSplit")] string TaxSplit,
    [property: JsonPropertyName("placeOfSupply")] string PlaceOfSupply,
    [property: JsonPropertyName("siteStateCode")] string SiteStateCode,
    [property: JsonPropertyName("sellerGstin")] string SellerGstin,
    [property: JsonPropertyName("seriesId")] Guid SeriesId,
    [property: JsonPropertyName("seriesPrefix")] string SeriesPrefix,
    [property: JsonPropertyName("customerGstin")] string? CustomerGstin,
    [property: JsonPropertyName("invoiceDate")] DateOnly InvoiceDate,
    [property: JsonPropertyName("dueOn")] DateOnly DueOn,
    [property: JsonPropertyName("taxableMinor")] long TaxableMinor,
    [property: JsonPropertyName("cgstMinor")] long CgstMinor,
    [property: JsonPropertyName("sgstMinor")] long SgstMinor,
    [property: JsonPropertyName("igstMinor")] long IgstMinor,
    [property: JsonPropertyName("roundOffMinor")] long RoundOffMinor,
    [property: JsonPropertyName("totalMinor")] long TotalMinor,
    [property: JsonPropertyName("outstandingMinor")] long OutstandingMinor,
    [property: JsonPropertyName("overdueMinor")] long OverdueMinor,
    [property: JsonPropertyName("onAccountMinor")] long OnAccountMinor,
    [property: JsonPropertyName("creditLimitMinor")] long? CreditLimitMinor,
    [property: JsonPropertyName("exposureAfterMinor")] long ExposureAfterMinor,
    [property: JsonPropertyName("lines")] IReadOnlyList<InvoicePreviewLine> Lines,
    [property: JsonPropertyName("nonStockLines")] IReadOnlyList<InvoiceNonStockLine>? NonStockLines = null)
{
    // Sums the three tax parts, and checked makes an overflow throw OverflowException instead of
    // wrapping; e.g. CGST 900 + SGST 900 + IGST 0 gives 1800.
    public long TaxMinor
    {
        get
        {
            return checked(CgstMinor + SgstMinor + IgstMinor);
        }
    }
    public long OverLimitMinor
    {
        get
        {
            // Zero when there is no limit (null) or exposure is at or under it; e.g. limit 50000
            // with exposure 62000 gives 12000.
            if (CreditLimitMinor is long limit && ExposureAfterMinor > limit)
            {
                return checked(ExposureAfterMinor - limit);
            }

            return 0;
        }
    }
}
