using System;
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>The account reconciliation statement for one counterparty of the organisation over a
/// period: an opening balance, the page of lines, a closing balance, the amount not allocated to
/// any item and the open items behind them.</summary>
public sealed record PartyStatement(
    Guid LegalEntityId,
    Guid PartyId,
    string PartyCode,
    string PartyName,
    string Side,
    DateOnly From,
    DateOnly To,
    long OpeningMinor,
    IReadOnlyList<StatementLine> Lines,
    long ClosingMinor,
    long UnallocatedMinor,
    IReadOnlyList<OpenItemView> OpenItems);
