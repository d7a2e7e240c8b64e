using System.Text.Json.Serialization;


namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>
/// One voucher draft in the Ledger Vouchers panel, as it rides the wire, with its
/// money in paise. Each row names the type, the actor, the amount, and the standing
/// (awaiting approval or ready to post).
/// </summary>
/// <param name="DraftId">The stable draft identifier.</param>
/// <param name="VoucherType">The wire token — <c>payment</c>, <c>receipt</c>, <c>salary</c>, or <c>pl</c>.</param>
/// <param name="LegalEntityId">The tenant the draft books against.</param>
/// <param name="BusinessDate">The date the voucher books.</param>
/// <param name="LifecycleState">The lifecycle word on the wire: <c>prepared</c> or <c>approved</c>.</param>
/// <param name="ConcurrencyVersion">The optimistic-concurrency version a committing verb must echo.</param>
/// <param name="AmountMinor">The gross total in the minor unit (paise).</param>
/// <param name="LineCount">The number of lines on the voucher.</param>
/// <param name="CreatedBySubject">The principal that opened the draft — named the preparer.</param>
/// <param name="CreatedAt">The creation instant.</param>
/// <param name="LastEventAt">The instant of the last lifecycle event — the oldest-first ordering key, or <see langword="null"/>.</param>
public sealed record DraftSummary(
    [property: JsonPropertyName("draftId")]
    Guid DraftId,
    [property: JsonPropertyName("voucherType")]
    string VoucherType,
    [property: JsonPropertyName("legalEntityId")]
    Guid LegalEntityId,
    [property: JsonPropertyName("businessDate")]
    DateOnly BusinessDate,
    [property: JsonPropertyName("lifecycleState")]
    string LifecycleState,
    [property: JsonPropertyName("concurrencyVersion")]
    long ConcurrencyVersion,
    [property: JsonPropertyName("amountMinor")]
    long AmountMinor,
    [property: JsonPropertyName("lineCount")]
    int LineCount,
    [property: JsonPropertyName("createdBySubject")]
    string CreatedBySubject,
    [property: JsonPropertyName("createdAt")]
    DateTimeOffset CreatedAt,
    [property: JsonPropertyName("lastEventAt")]
    DateTimeOffset? LastEventAt)
{
    /// <summary>The plain-English voucher type the row names; the raw token keeps the wire value.</summary>
    public string TypeLabel => LedgerLabels.VoucherType(VoucherType);

    /// <summary>The gross amount, Indian digit grouping, no paise — as in "₹4,82,45,000".</summary>
    public string AmountLabel => LedgerJson.Rupees(AmountMinor);

    /// <summary>The preparer's short display name, as written after "prepared by".</summary>
    public string PreparerLabel => LedgerLabels.Subject(CreatedBySubject);

    /// <summary>Whether the draft is approved and ready to post.</summary>
    public bool IsApproved => LifecycleState == "approved";

    /// <summary>The last-touched instant the oldest-first ordering reads — LastEventAt, else creation.</summary>
    public DateTimeOffset SinceUtc => LastEventAt ?? CreatedAt;

    /// <summary>The standing a row names: "prepared by …", or — approved — "approved, ready to post  ·  prepared by …".</summary>
    public string StandingLabel =>
        IsApproved
            ? $"approved, ready to post  ·  prepared by {PreparerLabel}"
            : $"prepared by {PreparerLabel}";

    /// <summary>
    /// Reads as the row line — "Salary, 05 May 2026, ₹4,82,45,000, prepared by …".
    /// </summary>
    public override string ToString() =>
        $"{TypeLabel}, {BusinessDate:dd MMM yyyy}, {AmountLabel}, {StandingLabel}";
}
