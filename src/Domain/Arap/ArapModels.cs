namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>The receivables and payables of one organisation as at a date: what is owed each way,
/// what is overdue or falls due this week, the unallocated advances and residues, and whether the
/// control accounts agree with their open items.</summary>
public sealed record ArapSummary(
    Guid LegalEntityId,
    DateOnly AsAt,
    long ReceivableMinor,
    long ReceivableOverdueMinor,
    int CustomersToChase,
    long PayableMinor,
    long PayableOverdueMinor,
    long PayableDueSoonMinor,
    long CustomerAdvancesMinor,
    long SupplierAdvancesMinor,
    long ResiduesMinor,
    bool Reconciled,
    int NotAttributed);

/// <summary>The open balance of one party by how long past due it is.</summary>
public sealed record AgeingBuckets(
    long NotDueMinor,
    long Days1To30Minor,
    long Days31To60Minor,
    long Days61To90Minor,
    long Over90Minor);

/// <summary>One party's line of the ageing: its buckets, its unallocated advances and the net
/// balance. A null party is ledger history attributed to no party.</summary>
public sealed record PartyAgeing(
    Guid? PartyId,
    string? PartyCode,
    string? PartyName,
    AgeingBuckets Buckets,
    long AdvancesMinor,
    long NetMinor);

/// <summary>One open item: an invoice or bill not yet settled, or a receipt or payment not yet
/// allocated, with the amount still open.</summary>
public sealed record OpenItemView(
    Guid? PartyId,
    string? PartyCode,
    string? PartyName,
    Guid VoucherId,
    string VoucherType,
    string? Number,
    DateOnly Date,
    DateOnly? DueOn,
    long OpenMinor);
