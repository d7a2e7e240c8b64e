/*
 * Immutable record that groups a legal entity, supplier, TaxSplit, an optional TotalMinor and
 * read-only BillLineInput lines.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

public sealed record BillPreviewRequest(
    Guid LegalEntityId,
    Guid SupplierId,
    string TaxSplit,
    long? TotalMinor,
    IReadOnlyList<BillLineInput> Lines);
