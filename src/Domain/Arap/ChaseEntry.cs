using System;

namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>One party overdue on their debt: the overdue amount and invoice count, the oldest due
/// date and how many days it is overdue, who to contact, and the last payment if there was
/// one.</summary>
public sealed record ChaseEntry(
    Guid PartyId,
    string PartyCode,
    string PartyName,
    long OverdueMinor,
    int OverdueInvoices,
    DateOnly OldestDueOn,
    int OldestDaysOverdue,
    string ContactName,
    string ContactPhone,
    DateOnly? LastPaidOn,
    long? LastPaidMinor);
