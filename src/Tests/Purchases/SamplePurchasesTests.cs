using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Purchases;

/// <summary>The purchase book shown from the sample tenant when no cell is bound.</summary>
public sealed class SamplePurchasesTests
{
    [Fact]
    public void AReceiptIsBilledExactlyWhenABillRaisedIt()
    {
        var sample = SamplePurchases.Derive(TenantSampleData.Build(seed: 20260904));
        var billed = sample.BillDetails.Values.SelectMany(bill => bill.Lines).Select(line => line.ReceiptId).ToHashSet();

        Assert.All(sample.Book.Receipts, receipt => Assert.Equal(billed.Contains(receipt.ReceiptId), receipt.Billed));
    }
}
