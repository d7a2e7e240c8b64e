using System;
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>The ledger balance of one payables/receivables control account against the sum of
/// its open items, the difference, the part of that difference no recorded cause accounts for,
/// and the recorded differences themselves.</summary>
public sealed record ControlAccountLine(
    string Side,
    Guid? AccountId,
    string? AccountCode,
    string? AccountName,
    long LedgerBalanceMinor,
    long OpenItemsMinor,
    long DifferenceMinor,
    long UnexplainedMinor,
    IReadOnlyList<ReconciliationDifference> Differences);
