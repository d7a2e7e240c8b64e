/*
 * Immutable record holding one sales order's header fields and its line list, with each property
 * mapped to a camelCase JSON name by System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, where
/// System.Text.Json reads it. Without it the attribute would sit only on the constructor parameter.
/// State is a plain string, so no set of values is enforced here. The two amounts are long
/// integers.
/// </summary>
public sealed record SalesOrderDetail(
    [property: JsonPropertyName("orderId")] Guid OrderId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("customerId")] Guid CustomerId,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("customerName")] string CustomerName,
    [property: JsonPropertyName("billToAddressId")] Guid? BillToAddressId,
    [property: JsonPropertyName("shipToAddressId")] Guid? ShipToAddressId,
    [property: JsonPropertyName("orderedOn")] DateOnly OrderedOn,
    [property: JsonPropertyName("expectedOn")] DateOnly? ExpectedOn,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("closeReason")] string? CloseReason,
    [property: JsonPropertyName("totalMinor")] long TotalMinor,
    [property: JsonPropertyName("invoicedMinor")] long InvoicedMinor,
    [property: JsonPropertyName("createdBySubject")] string CreatedBySubject,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("lines")] IReadOnlyList<SalesOrderLine> Lines);
