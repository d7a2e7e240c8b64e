using System.Text.Json.Serialization;
using Dalvodor.Windows.ClientGate.Domain.Ledger;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>A payment made to a supplier.</summary>
/// <param name="PaymentId">The unique identifier for payment.</param>
/// <param name="LegalEntityId">The unique identifier for legal entity.</param>
/// <param name="SupplierId">The unique identifier for supplier.</param>
/// <param name="SupplierCode">The supplier code.</param>
/// <param name="SupplierName">The supplier name.</param>
/// <param name="VoucherId">The unique identifier for voucher.</param>
/// <param name="FiscalNumber">The fiscal number.</param>
/// <param name="SeriesPrefix">The series prefix.</param>
/// <param name="PaidOn">The date when paid.</param>
/// <param name="FromAccountId">The unique identifier for from account.</param>
/// <param name="FromAccountCode">The from account code.</param>
/// <param name="AmountMinor">The amount in minor units.</param>
/// <param name="AllocatedMinor">The allocated amount in minor units.</param>
/// <param name="Reference">The reference.</param>
/// <param name="Notes">The notes.</param>
/// <param name="Reversed">Whether this record is reversed.</param>
/// <param name="CreatedAt">The creation timestamp.</param>
public sealed record SupplierPayment(
    [property: JsonPropertyName("paymentId")] Guid PaymentId,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("supplierId")] Guid SupplierId,
    [property: JsonPropertyName("supplierCode")] string SupplierCode,
    [property: JsonPropertyName("supplierName")] string SupplierName,
    [property: JsonPropertyName("voucherId")] Guid VoucherId,
    [property: JsonPropertyName("fiscalNumber")] long? FiscalNumber,
    [property: JsonPropertyName("seriesPrefix")] string SeriesPrefix,
    [property: JsonPropertyName("paidOn")] DateOnly PaidOn,
    [property: JsonPropertyName("fromAccountId")] Guid FromAccountId,
    [property: JsonPropertyName("fromAccountCode")] string FromAccountCode,
    [property: JsonPropertyName("amountMinor")] long AmountMinor,
    [property: JsonPropertyName("allocatedMinor")] long AllocatedMinor,
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("reversed")] bool Reversed,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Display number for the payment. A payment without a fiscal number shows the fixed text
    /// "Payment" instead of a series number. SeriesPrefix can still arrive null from JSON despite
    /// its non-nullable type, so null falls back to the "PAY" series. This property has no
    /// JsonPropertyName, so by default it is written out when serializing but never read back,
    /// because it has no setter.
    /// </summary>
    public string Number => FiscalNumber is { } n ? NumberSeries.Numbered(SeriesPrefix ?? "PAY", n) : "Payment";
}
