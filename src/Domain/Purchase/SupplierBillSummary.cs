using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>A supplier bill's list row, with its total and paid/outstanding position.</summary>
public sealed record SupplierBillSummary(
 [property: JsonPropertyName("billId")] Guid BillId,
 [property: JsonPropertyName("number")] string Number,
 [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
 [property: JsonPropertyName("supplierId")] Guid SupplierId,
 [property: JsonPropertyName("supplierCode")] string SupplierCode,
 [property: JsonPropertyName("supplierName")] string SupplierName,
 [property: JsonPropertyName("supplierInvoiceNumber")] string? SupplierInvoiceNumber,
 [property: JsonPropertyName("supplierInvoiceDate")] DateOnly SupplierInvoiceDate,
 [property: JsonPropertyName("billDate")] DateOnly BillDate,
 [property: JsonPropertyName("dueOn")] DateOnly DueOn,
 [property: JsonPropertyName("taxSplit")] string? TaxSplit,
 [property: JsonPropertyName("taxableMinor")] long TaxableMinor,
 [property: JsonPropertyName("taxMinor")] long TaxMinor,
 [property: JsonPropertyName("totalMinor")] long TotalMinor,
 [property: JsonPropertyName("paidMinor")] long PaidMinor,
 [property: JsonPropertyName("outstandingMinor")] long OutstandingMinor,
 [property: JsonPropertyName("state")] string State,
 [property: JsonPropertyName("voucherId")] Guid VoucherId,
 [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);
