using System;

using Dalvodor.Windows.ClientGate.Domain.Ledger;

using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Ledger;

/// <summary>
/// The display strings the Ledger Vouchers panel rows render — the type phrase,
/// the grouped rupee amount, the preparer label, and the standing (awaiting or
/// approved-ready) — and the last-touched instant the oldest-first ordering reads.
/// </summary>
public sealed class DraftSummaryTests
{
    /// <summary>
    /// A fixed UTC instant keeps the SinceUtc comparisons exact whatever the machine's time zone.
    /// </summary>
    private static readonly DateTimeOffset Anchor = new(2026, 5, 5, 9, 0, 0, TimeSpan.Zero);

    /// <summary>The minted Salary draft names its type, actor, amount, and standing.</summary>
    [Fact]
    public void ExposesTypeActorAmountAndStandingFromWireFields()
    {
        var draft = new DraftSummary(
            DraftId: Guid.Empty, VoucherType: "salary", LegalEntityId: Guid.Empty,
            BusinessDate: new(2026, 5, 5), LifecycleState: "prepared", ConcurrencyVersion: 3,
            AmountMinor: 48_245_000_00L, LineCount: 2, CreatedBySubject: "eng.meera@demo.example",
            CreatedAt: Anchor, LastEventAt: Anchor);

        Assert.Equal("Salary", draft.TypeLabel);
        Assert.Equal("₹4,82,45,000", draft.AmountLabel);
        Assert.Equal("Meera", draft.PreparerLabel);
        Assert.False(draft.IsApproved);
        Assert.Equal("prepared by Meera", draft.StandingLabel);
    }

    /// <summary>An approved draft's standing reads ready-to-post and names the author too.</summary>
    [Theory]
    [InlineData("approved", true, "approved, ready to post  ·  prepared by Kavya")]
    [InlineData("prepared", false, "prepared by Kavya")]
    public void StandingSeparatesReadyToPostFromAwaitingApproval(
        string state, bool approved, string expected)
    {
        var draft = new DraftSummary(
            Guid.Empty, VoucherLedgerFor(state), Guid.Empty, new DateOnly(2026, 5, 5), state,
            1, 50_000_00L, 2, "mkr.kavya@demo.example", Anchor, null);

        Assert.Equal(approved, draft.IsApproved);
        // The two spaces either side of the middle dot belong to the label and must match exactly.
        Assert.Equal(expected, draft.StandingLabel);
    }

    /// <summary>The row line reads as type, date, amount, and standing.</summary>
    [Fact]
    public void ToStringReadsAsTypeDateAmountAndStanding()
    {
        var draft = new DraftSummary(
            Guid.Empty, "pl", Guid.Empty, new DateOnly(2026, 5, 5), "prepared", 1,
            50_000_00L, 2, "mkr.kavya@demo.example", Anchor, null);

        // 50_000_00 paise is 50,000 rupees, shown with no paise as ₹50,000. The month name comes
        // from the current culture, so "May" assumes an English one.
        Assert.Equal("P&L, 05 May 2026, ₹50,000, prepared by Kavya", draft.ToString());
    }

    /// <summary>The oldest-first queue sorts on the last state change, falling back to creation.</summary>
    [Fact]
    public void LastEventFallsBackToCreationForADraftThatHasNotMoved()
    {
        var beforeAnyEvent = new DraftSummary(
            Guid.Empty, VoucherLedgerFor("prepared"), Guid.Empty, new DateOnly(2026, 5, 5),
            "prepared", 1, 0, 2, "mkr.kavya@demo.example", Anchor, null);
        // With LastEventAt null, the ordering key falls back to CreatedAt.
        Assert.Equal(Anchor, beforeAnyEvent.SinceUtc);

        // This last event comes before creation, yet SinceUtc still takes it. The fallback applies
        // only on null and never compares against CreatedAt.
        var aged = beforeAnyEvent with { LastEventAt = Anchor - TimeSpan.FromHours(26) };
        Assert.Equal(Anchor - TimeSpan.FromHours(26), aged.SinceUtc);
    }

    /// <summary>Picks a voucher type token for a draft in the given state.</summary>
    private static string VoucherLedgerFor(string state) => state == "approved" ? "salary" : "pl";
}
