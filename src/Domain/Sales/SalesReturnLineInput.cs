/*
 * Describes one line of a sales return.
 */
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// Serials may be null, and Status is a plain string.
/// </summary>
public sealed record SalesReturnLineInput(
    int LineNo,
    decimal Quantity,
    string Status,
    IReadOnlyList<string>? Serials);
