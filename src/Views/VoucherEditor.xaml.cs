using Dalvodor.Windows.ClientGate.Domain.Ledger;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// One row of the voucher being written: the voucher line and the label of its account.
/// </summary>
public sealed record VoucherLineRow(VoucherLine Line, string AccountLabel);
