using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// A member of another version, moved out of SalesView.OrderLinesAndPrinting.cs: it reads through a
/// <c>sales</c> field and a <c>ReadInvoiceAsync</c> that this version's reader does not hold;
/// <c>ShowInvoiceAsync</c> reads the invoice here. Out of the build.
/// </summary>
public partial class SalesView
{
    private async Task<SalesInvoiceDetail?> ReadInvoiceAsync(Guid invoiceId)
    {
        if (sales is null)
        {
            return null;
        }

        var read = await sales.ReadInvoiceAsync(invoiceId);
        return read.Ok ? read.Value : null;
    }
}
