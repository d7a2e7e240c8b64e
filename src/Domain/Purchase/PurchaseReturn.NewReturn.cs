using System;
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>One returned receipt line with disposition.</summary>
public sealed record ReturnLineInput(
    int LineNo,
    decimal Quantity,
    string Status,
    IReadOnlyList<string> Serials);

/// <summary>Draft for a full or partial purchase return.</summary>
public sealed record NewPurchaseReturn(
    Guid ReturnId,
    Guid ReceiptId,
    DateOnly? ReturnedOn,
    string? Reason,
    IReadOnlyList<ReturnLineInput> Lines);
