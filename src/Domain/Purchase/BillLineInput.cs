/*
 * Immutable record for one bill line, which points at a receipt by id and may leave RateMinor
 * null.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

public sealed record BillLineInput(
    Guid ReceiptId,
    int LineNo,
    decimal? RateMinor,
    int TaxRateBp);
