namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// One row as the view builds it, before any brush attaches. It is value
/// data: the kind, the document, the supplier, the date, the amount, the
/// state and the flags the views filter on.
/// </summary>
internal sealed record PurchaseRowData(
    string Kind,
    Guid Id,
    string Number,
    Guid SupplierId,
    string SupplierName,
    DateOnly Date,
    string DateNote,
    long AmountMinor,
    string AmountNote,
    string StateLabel,
    string StateTone,
    bool IsOpenOrder,
    bool IsPastDue,
    bool IsUnbilled,
    bool IsUnpaid,
    bool IsOverdue,
    bool IsDueSoon,
    string Search);
