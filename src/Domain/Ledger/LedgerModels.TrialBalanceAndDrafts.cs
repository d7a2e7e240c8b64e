using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>The trial balance of a legal entity as of a period boundary.</summary>
public sealed record TrialBalance(
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("periodId")] Guid PeriodId,
    [property: JsonPropertyName("periodStart")] DateOnly PeriodStart,
    [property: JsonPropertyName("periodEnd")] DateOnly PeriodEnd,
    [property: JsonPropertyName("periodState")] string PeriodState,
    [property: JsonPropertyName("voucherCount")] int VoucherCount,
    [property: JsonPropertyName("periodDebitMinor")] long PeriodDebitMinor,
    [property: JsonPropertyName("periodCreditMinor")] long PeriodCreditMinor,
    [property: JsonPropertyName("closingDebitMinor")] long ClosingDebitMinor,
    [property: JsonPropertyName("closingCreditMinor")] long ClosingCreditMinor,
    [property: JsonPropertyName("lines")] IReadOnlyList<TrialBalanceLine> Lines)
{
    /// <summary>Whether the posted book balances.</summary>
    public bool IsBalanced =>
        PeriodDebitMinor == PeriodCreditMinor
        && ClosingDebitMinor == ClosingCreditMinor;

    /// <summary>The size of the imbalance in minor units; zero when balanced.</summary>
    public long ImbalanceMinor
        => Math.Abs(checked(ClosingDebitMinor - ClosingCreditMinor));
}

/// <summary>The identifier of a newly created draft.</summary>
/// <param name="EventId">The draft identifier.</param>
public sealed record DraftEvent([property: JsonPropertyName("eventId")] Guid EventId);

/// <summary>
/// One voucher draft.
/// </summary>
/// <param name="DraftId">The stable draft identifier.</param>
/// <param name="VoucherType">The voucher type code.</param>
/// <param name="LegalEntityId">The legal entity the draft is filed into.</param>
/// <param name="BusinessDate">The business date carried into posting.</param>
/// <param name="SettleableAmountMinor">
/// The settleable total, or null.
/// </param>
/// <param name="ConcurrencyVersion">The optimistic-concurrency version.</param>
/// <param name="LifecycleState">
/// The draft's lifecycle state.
/// </param>
/// <param name="ApprovalEventId">
/// The approval event identifier, or null.
/// </param>
public sealed record LedgerDraft(
    [property: JsonPropertyName("draftId")] Guid DraftId,
    [property: JsonPropertyName("voucherType")] string VoucherType,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("businessDate")] DateOnly BusinessDate,
    [property: JsonPropertyName("settleableAmountMinor")] long? SettleableAmountMinor,
    [property: JsonPropertyName("concurrencyVersion")] long ConcurrencyVersion,
    [property: JsonPropertyName("lifecycleState")] string LifecycleState,
    [property: JsonPropertyName("approvalEventId")] Guid? ApprovalEventId = null);

/// <summary>
/// The outcome of posting a draft. <paramref name="Replayed"/> is set when this
/// exact posting had already happened and the stored voucher is returned.
/// </summary>
/// <param name="VoucherId">The final voucher identifier.</param>
/// <param name="FiscalNumber">The fiscal number, or null.</param>
/// <param name="Replayed">Whether this posting was a replay of an earlier one.</param>
public sealed record DraftPosted(
    [property: JsonPropertyName("voucherId")] Guid VoucherId,
    [property: JsonPropertyName("fiscalNumber")] long? FiscalNumber,
    [property: JsonPropertyName("replayed")] bool Replayed);

/// <summary>The identifier of a newly created numbering series for a fiscal year.</summary>
/// <param name="SeriesId">The series identifier.</param>
/// <param name="FiscalYearStartYear">The opening year of the fiscal year.</param>
public sealed record SeriesCreated(
    [property: JsonPropertyName("seriesId")] Guid SeriesId,
    [property: JsonPropertyName("fiscalYearStartYear")] int FiscalYearStartYear);
