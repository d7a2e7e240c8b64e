using System;

using Dalvodor.Windows.ClientGate.Domain.Ledger;

using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Ledger;

/// <summary>
/// The display strings the voucher-detail lines render: the Dr/Cr label the server
/// stamped as <c>debit</c>/<c>credit</c>, and the full-rupee amount — the one place an
/// amount keeps its paise, since a single line is not a headline rollup.
/// </summary>
public sealed class VoucherLineTests
{
    /// <summary>A debit reads as Dr, a credit as Cr.</summary>
    [Theory]
    [InlineData("debit", "Dr")]
    [InlineData("credit", "Cr")]
    public void ExposesTheAccountablesDrCrLabel(string side, string expected)
    {
        // Only "debit" yields Dr. Any other side string, not just "credit", reads Cr.
        var line = new VoucherLine(1, Guid.Empty, side, 1_000L, "INR");

        Assert.Equal(expected, line.SideLabel);
    }

    /// <summary>A line amount keeps its paise and the Indian lakh grouping.</summary>
    [Theory]
    [InlineData(2_447_500_000L, "₹2,44,75,000.00")]
    [InlineData(105L, "₹1.05")]
    public void ExposesTheLineAmountAsFullRupees(long minor, string expected)
    {
        // The currency argument does not reach the label. 105 paise shows as ₹1.05, and lakh
        // grouping puts 2,447,500,000 paise at ₹2,44,75,000.00.
        var line = new VoucherLine(1, Guid.Empty, "debit", minor, "INR");

        Assert.Equal(expected, line.AmountLabel);
    }
}
