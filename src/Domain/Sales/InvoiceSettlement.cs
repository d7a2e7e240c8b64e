using System.Text.Json.Serialization ;

namespace Dalvodor.Windows.ClientGate.Domain.Sales ;

/// <summary>
/// One settlement voucher row against the invoice.
/// </summary>
public sealed record InvoiceSettlement
    (
        [property: JsonPropertyName ( "voucherId" )]   System.Guid         VoucherId,
        [property: JsonPropertyName ( "voucherType" )] string              VoucherType,
        [property: JsonPropertyName ( "on" )]          System.DateOnly     On,
        [property: JsonPropertyName ( "amountMinor" )] long                AmountMinor,
        [property: JsonPropertyName ( "reference" )]   string              Reference
    ) ;
