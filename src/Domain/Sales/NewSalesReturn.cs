/*
 * Holds the input for returning lines of one invoice.
 */
using System;
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// ReturnedOn and Reason may be null.
/// </summary>
public sealed record NewSalesReturn(
    Guid ReturnId,
    Guid InvoiceId,
    DateOnly? ReturnedOn,
    string? Reason,
    IReadOnlyList<SalesReturnLineInput> Lines);
