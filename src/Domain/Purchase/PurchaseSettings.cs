/*
 * Holds a legal entity's purchase configuration, bound to camelCase JSON fields: the ledger
 * accounts for purchases, input CGST, SGST and IGST, and payables, an optional payment account,
 * and DueDays.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// PaymentAccountId and UpdatedAt are nullable, so they can be unset; a non-nullable field missing
/// from the JSON gets its type's default value.
/// </summary>
public sealed record PurchaseSettings(
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("purchasesAccountId")] Guid PurchasesAccountId,
    [property: JsonPropertyName("inputCgstAccountId")] Guid InputCgstAccountId,
    [property: JsonPropertyName("inputSgstAccountId")] Guid InputSgstAccountId,
    [property: JsonPropertyName("inputIgstAccountId")] Guid InputIgstAccountId,
    [property: JsonPropertyName("payablesAccountId")] Guid PayablesAccountId,
    [property: JsonPropertyName("paymentAccountId")] Guid? PaymentAccountId,
    [property: JsonPropertyName("dueDays")] int DueDays,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset? UpdatedAt);
