/*
 * Holds one invoice id with an amount in minor units.
 */
using System;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

public sealed record ReceiptAllocation(Guid InvoiceId, long AmountMinor);
