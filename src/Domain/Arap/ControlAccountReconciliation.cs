namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>
/// The ledger-vs-detail cross-check for receivables and payables as at a date.
/// </summary>
public sealed record ControlAccountReconciliation(
    Guid LegalEntityId,
    DateOnly AsAt,
    ControlAccountLine Receivables,
    ControlAccountLine Payables,
    bool Reconciled,
    int NotAttributed,
    long NotAttributedMinor);

/// <summary>
/// A difference found for a single voucher during reconciliation.
/// </summary>
/// <param name="VoucherType">The type of the voucher.</param>
/// <param name="Reason">Why the voucher differs.</param>
public sealed record ReconciliationDifference(
    Guid VoucherId,
    string VoucherType,
    DateOnly BusinessDate,
    long AmountMinor,
    string Reason);

/// <summary>The result of a recorded settlement.</summary>
public sealed record SettlementRecorded(Guid SettlementId, IReadOnlyList<Guid> AllocationIds);
