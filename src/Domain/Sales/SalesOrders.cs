using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>Read-only sales order summary.</summary>
public sealed record SalesOrderSummary(
    [property: JsonPropertyName("orderId")] Guid OrderId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("customerId")] Guid CustomerId,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("customerName")] string CustomerName,
    [property: JsonPropertyName("orderedOn")] DateOnly OrderedOn,
    [property: JsonPropertyName("expectedOn")] DateOnly? ExpectedOn,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("lineCount")] int LineCount,
    [property: JsonPropertyName("totalMinor")] long TotalMinor,
    [property: JsonPropertyName("invoicedMinor")] long InvoicedMinor,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);

/// <summary>Per-line shape for sales order detail.</summary>
public sealed record SalesOrderLine(
    [property: JsonPropertyName("lineNo")] int LineNo,
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("itemName")] string ItemName,
    [property: JsonPropertyName("quantity")] decimal Quantity,
    [property: JsonPropertyName("uqcCode")] string UqcCode,
    [property: JsonPropertyName("rateMinor")] decimal RateMinor,
    [property: JsonPropertyName("taxRateBp")] int TaxRateBp,
    [property: JsonPropertyName("invoicedQuantity")] decimal InvoicedQuantity,
    [property: JsonPropertyName("zeroRateReason")] string? ZeroRateReason = null,
    [property: JsonPropertyName("cycledQuantity")] decimal CycledQuantity = 0)
{
    /// <summary>The line's value before GST, in minor units: quantity times rate, rounded half away
    /// from zero.</summary>
    public long TaxableMinor => (long)decimal.Round(Quantity * RateMinor, MidpointRounding.AwayFromZero);
}
