using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Ledger;

/// <summary>The words the ledger screen shows for a period, a posted voucher and the cell's tokens.</summary>
public sealed class LedgerRecordsTests
{
    private static readonly Guid Id = Guid.Parse("abcdef01-2345-4678-9abc-def012345678");

    /// <summary>A period holds its first day and not the day it ends on.</summary>
    [Theory]
    [InlineData("2026-05-01", true)]
    [InlineData("2026-05-31", true)]
    [InlineData("2026-06-01", false)]
    [InlineData("2026-04-30", false)]
    public void APeriodContainsItsDaysUpToItsEnd(string day, bool inside)
    {
        var period = new Period(Id, new(2026, 5, 1), new(2026, 6, 1), "open", 1, null);

        Assert.Equal(inside, period.Contains(DateOnly.Parse(day)));
    }

    /// <summary>A voucher is cited by its fiscal number, else by the start of its id.</summary>
    [Theory]
    [InlineData(12L, "#12")]
    [InlineData(null, "abcdef01")]
    public void AVoucherIsCitedByItsNumberElseItsId(long? number, string reference)
    {
        var voucher = new VoucherSummary(Id, "credit_note", Id, Id, new(2026, 5, 5), false, null, null, number, null, null, null,
            12345678, 2, "acc.ravi@demo.example", DateTimeOffset.UnixEpoch);

        Assert.Equal((reference, "Credit note", "₹1,23,457", "Ravi"), (voucher.Reference, voucher.TypeLabel, voucher.AmountLabel, voucher.ActorLabel));
    }

    [Theory]
    [InlineData("pl", "P&L")]
    [InlineData("credit_note", "Credit note")]
    [InlineData("", "")]
    public void WordsAVoucherType(string token, string words)
    {
        Assert.Equal(words, LedgerLabels.VoucherType(token));
    }

    [Theory]
    [InlineData(null, "Not set")]
    [InlineData("soft_closed", "Soft closed")]
    public void WordsAPeriodState(string? state, string words) => Assert.Equal(words, LedgerLabels.PeriodState(state));

    /// <summary>A mail-style subject gives its given name; an opaque one its tail.</summary>
    [Theory]
    [InlineData("eng.meera@demo.example", "Meera")]
    [InlineData("svc-1", "svc-1")]
    [InlineData("tenant:oidc:0123456789", "account …23456789")]
    public void WordsWhoSigned(string subject, string words) => Assert.Equal(words, LedgerLabels.Subject(subject));
}
