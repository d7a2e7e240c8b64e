/*
 * Immutable record for a supplier bill with its own BillId and BillLineInput lines. The supplier
 * invoice date is required, while invoice number, BillDate, DueOn, TotalMinor and Notes are
 * nullable.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

public sealed record NewSupplierBill(
    Guid BillId,
    Guid LegalEntityId,
    Guid SupplierId,
    string? SupplierInvoiceNumber,
    DateOnly SupplierInvoiceDate,
    DateOnly? BillDate,
    DateOnly? DueOn,
    string TaxSplit,
    long? TotalMinor,
    string? Notes,
    IReadOnlyList<BillLineInput> Lines);
