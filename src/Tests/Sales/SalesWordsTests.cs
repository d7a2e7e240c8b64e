/*
 * Checks how SalesWords turns paise, GST rates in basis points and zero-rate reasons into the
 * Sales screen's text, and how CustomerAccount and CustomerReceipt work out the over-limit flag
 * and the receipt name. The expected strings assume the en-IN culture that TestCulture sets.
 */
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Sales;

/// <summary>The words and figures the Sales screen shows: amounts, GST rates and a customer's standing.</summary>
public sealed class SalesWordsTests
{
    /// <summary>
    /// Amounts group in lakhs: 2447500000 paise reads ₹2,44,75,000. Whole-rupee amounts drop the
    /// .00, while 15000050 keeps its 50 paise.
    /// </summary>
    [Theory]
    [InlineData(150000L, "₹1,500")]
    [InlineData(15000050L, "₹1,50,000.50")]
    [InlineData(2447500000L, "₹2,44,75,000")]
    [InlineData(-12345L, "−₹123.45")]
    [InlineData(0L, "₹0")]
    public void RupeesGroupInLakhsAndDropWholePaise(long minor, string words) =>
        Assert.Equal(words, SalesWords.Rupees(minor));

    [Theory]
    [InlineData(1800, "18% GST")]
    [InlineData(1250, "12.5% GST")]
    [InlineData(0, "no GST")]
    public void ATaxRateReadsAsItIsPrinted(int rateBp, string words) =>
        Assert.Equal(words, SalesWords.TaxRateLabel(rateBp));

    [Theory]
    [InlineData("nil_rated", "Nil-rated")]
    [InlineData("Exempt", "Exempt")]
    [InlineData(null, "")]
    public void AZeroRateReasonReadsInTheScreensWordsOrAsItself(string? reason, string words) =>
        Assert.Equal(words, SalesWords.ZeroRateLabel(reason));

    /// <summary>
    /// Money on account is taken off the outstanding: 500000 − 100000 = 400000 is not past a 450000
    /// limit, and not past a 400000 limit that it equals. 500000 with nothing on account is past
    /// 450000, and a null limit is never passed.
    /// </summary>
    [Theory]
    [InlineData(500000L, 100000L, 450000L, false)]
    [InlineData(500000L, 100000L, 400000L, false)]
    [InlineData(500000L, 0L, 450000L, true)]
    [InlineData(900000L, 0L, null, false)]
    public void ACustomerIsOverTheLimitOnlyPastItNetOfMoneyOnAccount(long outstanding, long onAccount, long? limit, bool over)
    {
        var account = new CustomerAccount(Guid.Empty, "C-1", "Asha Traders", 0, outstanding, 0, onAccount, limit, 30);

        Assert.Equal(over, account.OverLimit);
    }

    /// <summary>
    /// The number is the prefix plus the fiscal number; without a fiscal number the receipt date is
    /// used.
    /// </summary>
    [Theory]
    [InlineData(7L, "RCT/25-26/7")]
    [InlineData(null, "Receipt of 04 Aug")]
    public void AReceiptIsNamedByItsNumberOnceIssued(long? fiscalNumber, string number)
    {
        var receipt = new CustomerReceipt(Guid.Empty, Guid.Empty, Guid.Empty, "C-1", "Asha Traders", Guid.Empty, fiscalNumber,
            "RCT/25-26/", new DateOnly(2026, 8, 4), Guid.Empty, "1210", 10000, 10000, "upi", null, null, DateTimeOffset.MinValue);

        Assert.Equal(number, receipt.Number);
    }
}
