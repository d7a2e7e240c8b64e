using System.Globalization;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>One accounting period (EX-7).</summary>
public sealed record Period(
    [property: JsonPropertyName("periodId")] Guid PeriodId,
    [property: JsonPropertyName("periodStart")] DateOnly PeriodStart,
    [property: JsonPropertyName("periodEnd")] DateOnly PeriodEnd,
    [property: JsonPropertyName("periodState")] string? PeriodState,
    [property: JsonPropertyName("stateRevision")] long StateRevision,
    [property: JsonPropertyName("reopenDeadline")] DateTimeOffset? ReopenDeadline)
{
    /// <summary>The month the period covers.</summary>
    public string Label => PeriodStart.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>True when a date falls inside this period.</summary>
    public bool Contains(DateOnly date) => date >= PeriodStart && date < PeriodEnd;
}

/// <summary>One posted voucher in the register — header only, no lines (EX-7).</summary>
public sealed record VoucherSummary(
    [property: JsonPropertyName("voucherId")] Guid VoucherId,
    [property: JsonPropertyName("voucherType")] string VoucherType,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("periodId")] Guid PeriodId,
    [property: JsonPropertyName("businessDate")] DateOnly BusinessDate,
    [property: JsonPropertyName("isClosingEntry")] bool IsClosingEntry,
    [property: JsonPropertyName("settleableAmountMinor")] long? SettleableAmountMinor,
    [property: JsonPropertyName("seriesId")] Guid? SeriesId,
    [property: JsonPropertyName("fiscalNumber")] long? FiscalNumber,
    [property: JsonPropertyName("draftId")] Guid? DraftId,
    [property: JsonPropertyName("reversalOf")] Guid? ReversalOf,
    [property: JsonPropertyName("correctsVoucherId")] Guid? CorrectsVoucherId,
    [property: JsonPropertyName("amountMinor")] long AmountMinor,
    [property: JsonPropertyName("lineCount")] int LineCount,
    [property: JsonPropertyName("actorSubject")] string ActorSubject,
    [property: JsonPropertyName("postedAt")] DateTimeOffset PostedAt)
{
    /// <summary>
    /// The human citation: the fiscal number once the voucher has one; otherwise a
    /// short, unambiguous slice of the id for a voucher that never takes one.
    /// </summary>
    public string Reference => FiscalNumber is { } number
        ? string.Create(CultureInfo.CurrentCulture, $"#{number}")
        : VoucherId.ToString("N")[..8];

    /// <summary>The plain-English name of the voucher type.</summary>
    public string TypeLabel => LedgerLabels.VoucherType(VoucherType);

    /// <summary>The amount formatted in rupees.</summary>
    public string AmountLabel => LedgerJson.Rupees(AmountMinor);

    /// <summary>The friendly name of whoever signed the voucher.</summary>
    public string ActorLabel => LedgerLabels.Subject(ActorSubject);
}

/// <summary>One page of the register (EX-8).</summary>
public sealed record VoucherPage(
    [property: JsonPropertyName("items")] IReadOnlyList<VoucherSummary> Items,
    [property: JsonPropertyName("nextCursor")] string? NextCursor);
