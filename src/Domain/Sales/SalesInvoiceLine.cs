/*
 * Immutable record for one sales invoice line, serialized to JSON under the camelCase names given
 * in its property attributes. Money values are in minor units: the per-unit rate is a decimal so
 * it can hold fractions of a minor unit, while the taxable amount and the three tax components are
 * whole longs. TaxMinor derives the line's total tax from those three components, so it changes
 * only when they do.
 */
using System.Collections.Generic ;
using System.Text.Json.Serialization ;

namespace Dalvodor.Windows.ClientGate.Domain.Sales ;

/// <summary>
/// OrderLineNo is nullable, so a line need not point to an order line. TaxRateBp is in basis
/// points, so 1800 means 18 percent.
/// </summary>
public sealed record SalesInvoiceLine
    (
        [property: JsonPropertyName ( "lineNo" )]           int                          LineNo,
        [property: JsonPropertyName ( "orderLineNo" )]      int?                         OrderLineNo,
        [property: JsonPropertyName ( "itemId" )]           System.Guid                  ItemId,
        [property: JsonPropertyName ( "itemCode" )]         string                       ItemCode,
        [property: JsonPropertyName ( "itemName" )]         string                       ItemName,
        [property: JsonPropertyName ( "hsnSacCode" )]       string                       HsnSacCode,
        [property: JsonPropertyName ( "quantity" )]         decimal                      Quantity,
        [property: JsonPropertyName ( "uqcCode" )]          string                       UqcCode,
        // Price + Tax in PAISE (minor).
        [property: JsonPropertyName ( "rateMinor" )]        decimal                      RateMinor,       // per-unit rate
        [property: JsonPropertyName ( "taxableMinor" )]     long                         TaxableMinor,
        [property: JsonPropertyName ( "taxRateBp" )]        int                          TaxRateBp,       // basis points
        [property: JsonPropertyName ( "cgstMinor" )]        long                         CgstMinor,
        [property: JsonPropertyName ( "sgstMinor" )]        long                         SgstMinor,
        [property: JsonPropertyName ( "igstMinor" )]        long                         IgstMinor,
        [property: JsonPropertyName ( "zeroRateReason" )]   string?                      ZeroRateReason,
        [property: JsonPropertyName ( "lotCode" )]          string?                      LotCode,
        [property: JsonPropertyName ( "serials" )]          IReadOnlyList < string >     Serials,
        [property: JsonPropertyName ( "movementId" )]       System.Guid                  MovementId,      // backlink to stock movement
        [property: JsonPropertyName ( "returnedQuantity" )] decimal                      ReturnedQuantity
    )
{
   // Computed on each access. Checked addition throws OverflowException instead of wrapping.
   // Example: 900 + 900 + 0 gives 1800.
   public long TaxMinor => checked ( CgstMinor + SgstMinor + IgstMinor ) ;
}
