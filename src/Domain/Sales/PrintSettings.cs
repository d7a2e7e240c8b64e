using System;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

// Per-legal-entity invoice/PO PDF header block; same record serves both
// invoices and purchase orders. DateTimeOffset is serialized as ISO 8601.
public sealed record PrintSettings(
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("bankAccountName")] string BankAccountName,
    [property: JsonPropertyName("bankName")] string BankName,
    [property: JsonPropertyName("bankAccountNumber")] string BankAccountNumber,
    [property: JsonPropertyName("bankIfsc")] string BankIfsc,
    [property: JsonPropertyName("bankBranch")] string BankBranch,
    [property: JsonPropertyName("upiId")] string UpiId,
    [property: JsonPropertyName("invoiceTerms")] string InvoiceTerms,
    [property: JsonPropertyName("purchaseTerms")] string PurchaseTerms,
    [property: JsonPropertyName("logoFileId")] Guid? LogoFileId,
    [property: JsonPropertyName("updatedAt")]  DateTimeOffset? UpdatedAt = null);
