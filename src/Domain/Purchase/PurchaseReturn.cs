using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>Supplier return — goods sent back against a goods receipt.</summary>
public sealed record PurchaseReturn(
    [property: JsonPropertyName("returnId")] Guid ReturnId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("supplierId")] Guid SupplierId,
    [property: JsonPropertyName("supplierCode")] string SupplierCode,
    [property: JsonPropertyName("supplierName")] string SupplierName,
    [property: JsonPropertyName("receiptId")] Guid ReceiptId,
    [property: JsonPropertyName("receiptNumber")] string ReceiptNumber,
    [property: JsonPropertyName("returnedOn")] DateOnly ReturnedOn,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("noteDraftId")] Guid? NoteDraftId,
    [property: JsonPropertyName("noteState")] string NoteState,
    [property: JsonPropertyName("valueMinor")] long ValueMinor,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("lines")] IReadOnlyList<PurchaseReturnLine> Lines);
