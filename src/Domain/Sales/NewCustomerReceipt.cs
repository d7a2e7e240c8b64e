/*
 * Holds the input for one customer receipt and how its amount is allocated.
 */
using System;
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// Record equality compares Allocations by reference, so two receipts with separate but identical
/// lists are unequal.
/// </summary>
public sealed record NewCustomerReceipt(
    Guid ReceiptId,
    Guid LegalEntityId,
    Guid CustomerId,
    DateOnly? ReceivedOn,
    Guid? IntoAccountId,
    long AmountMinor,
    string Mode,
    string? Reference,
    string? Notes,
    IReadOnlyList<ReceiptAllocation> Allocations);
