/*
 * Checks the PurchaseWords texts a clerk sees for money, tax rates, refusals and order states, and
 * how a supplier payment's number is formed.
 */
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Purchases;

/// <summary>The figures and words the buying desk shows a clerk.</summary>
public sealed class PurchaseWordsTests
{
    /// <summary>
    /// Amounts are in paise: 15000000 is 1,50,000 rupees in Indian grouping, and an extra 50 paise
    /// adds .50.
    /// </summary>
    [Theory]
    [InlineData(15000000L, "₹1,50,000")]
    [InlineData(15000050L, "₹1,50,000.50")]
    public void RupeesDropThePaiseOnlyOnRoundFigures(long minor, string shown) =>
        Assert.Equal(shown, PurchaseWords.Rupees(minor));

    /// <summary>
    /// Rates are basis points: 250 reads as 2.5%, 1800 as 18%, and 0 as no GST.
    /// </summary>
    [Theory]
    [InlineData(0, "no GST")]
    [InlineData(250, "2.5% GST")]
    [InlineData(1800, "18% GST")]
    public void ATaxRateReadsAsAPercentOrNoGst(int rateBp, string label) =>
        Assert.Equal(label, PurchaseWords.TaxRateLabel(rateBp));

    /// <summary>
    /// A known code chooses the text. An unknown code falls back to the failure's own message, and
    /// status 0 with code unreachable asks for a retry.
    /// </summary>
    [Theory]
    [InlineData(400, "purchase_bill_paid", "This bill has a payment against it, so it cannot be undone.")]
    [InlineData(400, "body_invalid", "The cell could not read this request, so nothing was recorded. Refresh and try again; if it happens again, tell support.")]
    [InlineData(409, "something_new", "The cell said no.")]
    [InlineData(0, "unreachable", "The result could not be confirmed. Retry the same action in a moment.")]
    public void ARefusalIsToldByItsCodeThenByItsStatus(int status, string code, string told) =>
        Assert.Equal(told, PurchaseWords.Describe(new CellFailure(status, code, "The cell said no.")));

    /// <summary>
    /// An unknown state is shown exactly as it came.
    /// </summary>
    [Theory]
    [InlineData("partly_received", "Partly received")]
    [InlineData("on_hold", "on_hold")]
    public void AnOrderStateTheDeskDoesNotKnowShowsAsItCame(string state, string label) =>
        Assert.Equal(label, PurchaseWords.OrderState(state));

    [Theory]
    [InlineData(12L, "PAY/26-27/", "PAY/26-27/12")]
    [InlineData(null, "PAY/26-27/", "Payment")]
    public void APaymentIsNumberedInItsSeriesOnceTheLedgerHasNumberedIt(long? fiscal, string prefix, string number)
    {
        // Only the fiscal number and series prefix matter here: Number joins them when the ledger
        // number is set, and reads Payment otherwise.
        var payment = new SupplierPayment(Guid.Empty, Guid.Empty, Guid.Empty, "S1", "Volta", Guid.Empty, fiscal, prefix,
            new DateOnly(2026, 5, 20), Guid.Empty, "1210", 100, 100, "", "", false, DateTimeOffset.MinValue);

        Assert.Equal(number, payment.Number);
    }
}
