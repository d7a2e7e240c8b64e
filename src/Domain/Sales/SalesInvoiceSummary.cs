using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// Each JSON name is fixed by its attribute, so renaming a member leaves the wire format unchanged.
/// Amounts are whole minor units held in long; in a two-decimal currency, 1,234.50 arrives as
/// 123450. OrderId is nullable because an invoice need not come from an order. State is how far
/// the invoice has posted; an answer that does not say is taken as posted.
/// </summary>
public sealed record SalesInvoiceSummary(
    [property: JsonPropertyName("invoiceId")] Guid InvoiceId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("customerId")] Guid CustomerId,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("customerName")] string CustomerName,
    [property: JsonPropertyName("customerGstin")] string CustomerGstin,
    [property: JsonPropertyName("orderId")] Guid? OrderId,
    [property: JsonPropertyName("orderNumber")] string OrderNumber,
    [property: JsonPropertyName("warehouseId")] Guid WarehouseId,
    [property: JsonPropertyName("warehouseCode")] string WarehouseCode,
    [property: JsonPropertyName("invoiceDate")] DateOnly InvoiceDate,
    [property: JsonPropertyName("dueOn")] DateOnly DueOn,
    [property: JsonPropertyName("placeOfSupply")] string PlaceOfSupply,
    [property: JsonPropertyName("taxSplit")] string TaxSplit,
    [property: JsonPropertyName("taxableMinor")] long TaxableMinor,
    [property: JsonPropertyName("taxMinor")] long TaxMinor,
    [property: JsonPropertyName("totalMinor")] long TotalMinor,
    [property: JsonPropertyName("settledMinor")] long SettledMinor,
    [property: JsonPropertyName("outstandingMinor")] long OutstandingMinor,
    [property: JsonPropertyName("returned")] bool Returned,
    [property: JsonPropertyName("voucherId")] Guid VoucherId,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("state")] string State = "posted");
