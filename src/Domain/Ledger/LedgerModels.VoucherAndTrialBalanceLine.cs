using System.Globalization;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>A posted ledger event.</summary>
/// <param name="VoucherId">Stable voucher (posting) identifier.</param>
/// <param name="VoucherType">Event type (invoice, settlement, adjustment, …).</param>
/// <param name="LegalEntityId">Posting legal entity.</param>
/// <param name="BusinessDate">Economic date.</param>
/// <param name="SeriesId">Fiscal numbering series when fiscally eligible.</param>
/// <param name="FiscalNumber">Per-series sequential fiscal number, if eligible.</param>
/// <param name="DraftId">Source operational draft id when present.</param>
/// <param name="ReversalOf">Original voucher id when this row reverses another.</param>
/// <param name="CorrectsVoucherId">Original voucher id when this row corrects another.</param>
/// <param name="ActorSubject">Actor subject from posting.</param>
/// <param name="PostedAt">Posting time.</param>
/// <param name="Lines">Ledger lines on this voucher.</param>
public sealed record Voucher(
    [property: JsonPropertyName("voucherId")] Guid VoucherId,
    [property: JsonPropertyName("voucherType")] string VoucherType,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("businessDate")] DateOnly BusinessDate,
    [property: JsonPropertyName("isClosingEntry")] bool IsClosingEntry,
    [property: JsonPropertyName("settleableAmountMinor")] long? SettleableAmountMinor,
    [property: JsonPropertyName("seriesId")] Guid? SeriesId,
    [property: JsonPropertyName("fiscalNumber")] long? FiscalNumber,
    [property: JsonPropertyName("draftId")] Guid? DraftId,
    [property: JsonPropertyName("reversalOf")] Guid? ReversalOf,
    [property: JsonPropertyName("correctsVoucherId")] Guid? CorrectsVoucherId,
    [property: JsonPropertyName("actorSubject")] string ActorSubject,
    [property: JsonPropertyName("postedAt")] DateTimeOffset PostedAt,
    [property: JsonPropertyName("lines")] IReadOnlyList<VoucherLine> Lines,
    [property: JsonPropertyName("repostsReversalId")] Guid? RepostsReversalId);

/// <summary>
/// Trial balance row.
/// </summary>
public sealed record TrialBalanceLine(
    [property: JsonPropertyName("accountId")] Guid AccountId,
    [property: JsonPropertyName("accountCode")] string AccountCode,
    [property: JsonPropertyName("accountName")] string AccountName,
    [property: JsonPropertyName("normalSide")] string NormalSide,
    [property: JsonPropertyName("periodDebitMinor")] long PeriodDebitMinor,
    [property: JsonPropertyName("periodCreditMinor")] long PeriodCreditMinor,
    [property: JsonPropertyName("closingDebitMinor")] long ClosingDebitMinor,
    [property: JsonPropertyName("closingCreditMinor")] long ClosingCreditMinor)
{
    /// <summary>
    /// Always debit minus credit, whatever the normal side. Checked arithmetic throws
    /// OverflowException rather than wrapping.
    /// </summary>
    public long PeriodNetMinor => checked(PeriodDebitMinor - PeriodCreditMinor);

    /// <summary>
    /// Sign follows the account's normal side, so a positive value means the balance sits on its
    /// normal side. The comparison is exact and case-sensitive: any other NormalSide value, null
    /// included, is treated as credit-normal. For example, a credit-normal account closing with
    /// debit 100 and credit 400 gives 300.
    /// </summary>
    public long ClosingBalanceMinor =>
        NormalSide == "debit"
            ? checked(ClosingDebitMinor - ClosingCreditMinor)
            : checked(ClosingCreditMinor - ClosingDebitMinor);

    public string ClosingLabel
    {
        get
        {
            // Unlike ClosingBalanceMinor, the label ignores NormalSide and always nets debit minus
            // credit, so the sign alone picks Dr or Cr. For example, debit 1000 and credit 2500
            // give -1500, shown as 1500 Cr.
            var net = checked(ClosingDebitMinor - ClosingCreditMinor);
            // A zero closing balance shows a dash instead of a Dr or Cr amount.
            if (net == 0) return "—";
            return string.Create(CultureInfo.CurrentCulture, $"{LedgerJson.Rupees(Math.Abs(net))} {(net > 0 ? "Dr" : "Cr")}");
        }
    }

    /// <summary>
    /// Zero amounts show a dash, matching ClosingLabel.
    /// </summary>
    public string PeriodDebitLabel => PeriodDebitMinor == 0 ? "—" : LedgerJson.Rupees(PeriodDebitMinor);

    public string PeriodCreditLabel => PeriodCreditMinor == 0 ? "—" : LedgerJson.Rupees(PeriodCreditMinor);
}
