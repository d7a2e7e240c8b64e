namespace Dalvodor.Windows.ClientGate.Domain.Sales;

using System;
using System.Text.Json.Serialization;

/// <summary>A customer's running totals.</summary>
public sealed record CustomerAccount(
    [property: JsonPropertyName("customerId")] Guid CustomerId,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("customerName")] string CustomerName,
    [property: JsonPropertyName("openOrders")] int OpenOrders,
    [property: JsonPropertyName("outstandingMinor")] long OutstandingMinor,
    [property: JsonPropertyName("overdueMinor")] long OverdueMinor,
    [property: JsonPropertyName("onAccountMinor")] long OnAccountMinor,
    [property: JsonPropertyName("creditLimitMinor")] long? CreditLimitMinor,
    [property: JsonPropertyName("creditDays")] int? CreditDays)
{
    /// <summary>Amount at risk of not being recovered: what is owed less what is owed back.</summary>
    public long ExposureMinor => checked(OutstandingMinor - OnAccountMinor);

    /// <summary>True when a limit is set and the exposure is above it.</summary>
    public bool OverLimit => CreditLimitMinor is { } limit && ExposureMinor > limit;
}

/// <summary>The legal entity's sales configuration.</summary>
public sealed record SalesSettings(
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("salesAccountId")] Guid SalesAccountId,
    [property: JsonPropertyName("outputCgstAccountId")] Guid OutputCgstAccountId,
    [property: JsonPropertyName("outputSgstAccountId")] Guid OutputSgstAccountId,
    [property: JsonPropertyName("outputIgstAccountId")] Guid OutputIgstAccountId,
    [property: JsonPropertyName("receivablesAccountId")] Guid ReceivablesAccountId,
    [property: JsonPropertyName("receiptAccountId")] Guid? ReceiptAccountId,
    [property: JsonPropertyName("creditDays")] int CreditDays,
    [property: JsonPropertyName("invoiceSeriesPrefix")] string InvoiceSeriesPrefix,
    [property: JsonPropertyName("receiptSeriesPrefix")] string ReceiptSeriesPrefix,
    [property: JsonPropertyName("creditNoteSeriesPrefix")] string CreditNoteSeriesPrefix,
    [property: JsonPropertyName("roundToRupee")] bool RoundToRupee,
    [property: JsonPropertyName("eInvoicing")] string EInvoicing,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset? UpdatedAt);
