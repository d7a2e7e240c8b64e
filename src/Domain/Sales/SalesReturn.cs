/*
 * Holds one sales return as an immutable positional record, header fields plus its lines, with
 * JSON names fixed by attributes so renaming a C# parameter leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// Record equality compares Lines by reference, so two returns with equal but separate line lists
/// are unequal; NoteDraftId is the only field that may be null.
/// </summary>
public sealed record SalesReturn(
    [property: JsonPropertyName("returnId")] Guid ReturnId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("customerId")] Guid CustomerId,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("customerName")] string CustomerName,
    [property: JsonPropertyName("invoiceId")] Guid InvoiceId,
    [property: JsonPropertyName("invoiceNumber")] string InvoiceNumber,
    [property: JsonPropertyName("returnedOn")] DateOnly ReturnedOn,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("noteDraftId")] Guid? NoteDraftId,
    [property: JsonPropertyName("noteState")] string NoteState,
    [property: JsonPropertyName("valueMinor")] long ValueMinor,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("lines")] IReadOnlyList<SalesReturnLine> Lines);
