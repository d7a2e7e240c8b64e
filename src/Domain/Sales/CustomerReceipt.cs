using System.Globalization;
using System.Text.Json.Serialization;
using Dalvodor.Windows.ClientGate.Domain.Ledger;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// A customer receipt as held in the client's receipts projection. Mirrors the
/// server's wire shape (camelCase) so the projection round-trips.
/// </summary>
public sealed record CustomerReceipt(
    [property: JsonPropertyName("receiptId")] Guid ReceiptId,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("customerId")] Guid CustomerId,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("customerName")] string CustomerName,
    [property: JsonPropertyName("voucherId")] Guid VoucherId,
    [property: JsonPropertyName("fiscalNumber")] long? FiscalNumber,
    [property: JsonPropertyName("seriesPrefix")] string? SeriesPrefix,
    [property: JsonPropertyName("receivedOn")] DateOnly ReceivedOn,
    [property: JsonPropertyName("intoAccountId")] Guid IntoAccountId,
    [property: JsonPropertyName("intoAccountCode")] string IntoAccountCode,
    [property: JsonPropertyName("amountMinor")] long AmountMinor,
    [property: JsonPropertyName("allocatedMinor")] long AllocatedMinor,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("reference")] string? Reference,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt)
{
    /// <summary>
    /// The series-numbered receipt number (series prefix defaults to "RCT"). Falls back to
    /// "Receipt of {date}" while no fiscal number has been issued.
    /// </summary>
    public string Number
        => FiscalNumber.HasValue
            ? NumberSeries.Numbered(SeriesPrefix ?? "RCT", FiscalNumber.Value)
            : $"Receipt of {ReceivedOn.ToString("dd MMM", CultureInfo.CurrentCulture)}";
}
