using System;

namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>
/// One detail line of an AR / AP statement.
/// </summary>
/// <param name="Date">Date of the line.</param>
/// <param name="Kind">Line kind.</param>
/// <param name="Number">Confirmation number.</param>
/// <param name="VoucherId">Voucher the line belongs to.</param>
/// <param name="DocumentId">Source document, if any.</param>
/// <param name="AddedMinor">Amount added to the debt (minor units).</param>
/// <param name="TakenOffMinor">Amount taken off the debt (minor units).</param>
/// <param name="BalanceMinor">Debt balance after the line (minor units).</param>
/// <param name="MovedMinor">Money moved between debts, if any.</param>
/// <param name="Note">Note text.</param>
public sealed record StatementLine(
    DateOnly Date,
    string Kind,
    string Number,
    Guid VoucherId,
    Guid? DocumentId,
    long AddedMinor,
    long TakenOffMinor,
    long BalanceMinor,
    long? MovedMinor,
    string Note);
