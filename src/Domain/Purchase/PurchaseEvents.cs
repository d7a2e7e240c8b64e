/*
 * Immutable records describe recorded purchase events by their identifiers and numbers, and
 * JsonPropertyName attributes fix most of their JSON property names to camelCase.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// This record has no JsonPropertyName attributes, so the serializer's options decide its JSON
/// names.
/// </summary>
public sealed record PurchaseDocumentCreated(Guid Id, string Number);

public sealed record SupplierBillRecorded(
    [property: JsonPropertyName("billId")] Guid BillId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("voucherId")] Guid VoucherId);

/// <summary>
/// FiscalNumber is nullable, so a payment can be recorded without one.
/// </summary>
public sealed record SupplierPaymentRecorded(
    [property: JsonPropertyName("paymentId")] Guid PaymentId,
    [property: JsonPropertyName("voucherId")] Guid VoucherId,
    [property: JsonPropertyName("fiscalNumber")] long? FiscalNumber);

public sealed record PurchaseReturnRecorded(
    [property: JsonPropertyName("returnId")] Guid ReturnId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("noteDraftId")] Guid? NoteDraftId);

public sealed record PurchaseStateChanged([property: JsonPropertyName("state")] string State);
