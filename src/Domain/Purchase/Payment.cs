using System;
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>One pool's slice of a payment.</summary>
public sealed record PaymentAllocation(Guid BillId, long AmountMinor);

/// <summary>Draft for a pool-allocated supplier payment.</summary>
public sealed record NewSupplierPayment(
    Guid PaymentId,
    Guid LegalEntityId,
    Guid SupplierId,
    DateOnly? PaidOn,
    Guid? FromAccountId,
    long AmountMinor,
    string? Reference,
    string? Notes,
    IReadOnlyList<PaymentAllocation> Allocations);
