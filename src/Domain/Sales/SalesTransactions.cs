using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>A sales order was created.</summary>
public sealed record SalesOrderCreated([property: JsonPropertyName("orderId")] Guid OrderId, [property: JsonPropertyName("number")] string Number);

/// <summary>
/// A sales invoice was recorded with its number and the voucher it posted.
/// </summary>
public sealed record SalesInvoiceRecorded(
    [property: JsonPropertyName("invoiceId")] Guid InvoiceId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("voucherId")] Guid VoucherId);

/// <summary>
/// A customer receipt was recorded with its voucher and optional fiscal number.
/// </summary>
public sealed record CustomerReceiptRecorded(
    [property: JsonPropertyName("receiptId")] Guid ReceiptId,
    [property: JsonPropertyName("voucherId")] Guid VoucherId,
    [property: JsonPropertyName("fiscalNumber")] long? FiscalNumber);

/// <summary>A sales return was recorded, with the credit-note draft it produced, if any.</summary>
public sealed record SalesReturnRecorded(
    [property: JsonPropertyName("returnId")] Guid ReturnId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("noteDraftId")] Guid? NoteDraftId);

/// <summary>A sales order moved to a new state.</summary>
public sealed record SalesOrderStateChanged([property: JsonPropertyName("state")] string State);
