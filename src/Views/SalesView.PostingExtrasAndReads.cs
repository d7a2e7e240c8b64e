/*
 * Records each payment taken at posting as a customer receipt against the posted invoice, and
 * builds a one-line summary of what was received, what went on account and what remains on credit.
 * Payments are applied in order against the invoice total until it runs out. The two reads return
 * invoice or order details from sample data when not live. Otherwise they drop the reply if the
 * load generation or reader changed while it was awaited.
 */
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Sales, the order desk that leads into the sell-and-collect batches.</summary>
public partial class SalesView : UserControl
{
    /// <summary>Registers what a posted invoice's receipt and due date say, having made them.</summary>
    private async Task<string> RecordPostingExtrasAsync(
        ISalesReader sales, NewSalesInvoice invoice, Guid invoiceId, SalesInvoiceDetail? posted,
        List<(WordChoice Method, AccountChoice? Account, long Amount)> paidNow)
    {
        if (CaptureFormRead() is not { } read)
            return string.Empty;

        // Without posted detail the payments' own sum is used, so every payment is fully
        // allocated. With a total of 1000 and payments of 600 and 700, the first allocates 600,
        // leaving 400. The second then allocates 400 and keeps 300 on account, leaving 0.
        long left = posted?.TotalMinor ?? paidNow.Sum(payment => payment.Amount);
        var notes = new List<string>();

        foreach ((WordChoice method, AccountChoice? account, long amount) in paidNow)
        {
            long recorded = Math.Min(left, amount);
            left -= recorded;

            // The receipt carries the whole payment, but only the allocated part is tied to the
            // invoice; a payment that allocates nothing gets no allocation.
            var receipt = new NewCustomerReceipt(
                ReceiptId: Guid.CreateVersion7(), LegalEntityId: invoice.LegalEntityId,
                CustomerId: invoice.CustomerId, ReceivedOn: invoice.InvoiceDate,
                IntoAccountId: account?.Id, AmountMinor: amount, Mode: method.Key,
                Reference: null, Notes: null,
                Allocations: recorded <= 0 ? [] : [new ReceiptAllocation(invoiceId, recorded)]);

            var recordedReceipt = await WithNumberingAsync(
                () => sales.RecordReceiptAsync(receipt), receipt.ReceivedOn);

            // If the form moved on during the await, the remaining payments are not recorded and
            // the whole summary is discarded.
            if (!IsCurrent(read))
                return string.Empty;

            if (!recordedReceipt.Ok)
            {
                notes.Add(
                    $"The {SalesWords.Rupees(amount)} {HowPaid(method.Key)} was not recorded: " +
                    $"{SalesWords.Describe(recordedReceipt.Failure)} Record it with Receive payment.");
                // The failed payment's share is handed back so later payments can cover it.
                left += recorded;
                continue;
            }

            string serial = recordedReceipt.Value.FiscalNumber is { } fiscalNumber
                ? $" as {NumberSeries.Numbered(settings?.ReceiptSeriesPrefix ?? "RCT", invoice.InvoiceDate ?? asAt, fiscalNumber)}"
                : string.Empty;
            string spare = amount > recorded ? $", {SalesWords.Rupees(amount - recorded)} of it on account" : string.Empty;
            notes.Add($"Received {SalesWords.Rupees(amount)} {HowPaid(method.Key)}{(account is null ? string.Empty : $" into {account.Code}")}{serial}{spare}.");
        }

        // The credit line is only written when posted detail gives a due date.
        if (posted is not null && left > 0)
            notes.Add($"{SalesWords.Rupees(left)} is on credit, due {posted.DueOn:dd MMM yyyy}.");

        return string.Join(" ", notes);
    }

    private async Task<SalesInvoiceDetail?> ShowInvoiceAsync(Guid invoiceId)
    {
        Dalvodor.Windows.ClientGate.Domain.Sales.ISalesReader? salesReader = reader;
        if (!live)
            return sample?.InvoiceDetails.GetValueOrDefault(invoiceId);

        if (salesReader is null)
            return null;

        int loadGeneration = this.loadGeneration;
        CellResult<SalesInvoiceDetail> result =
            await salesReader.GetInvoiceAsync(invoiceId);

        // A reply is kept only if no reload happened and the same reader is still in place.
        return result.Ok
            && loadGeneration == this.loadGeneration
            && ReferenceEquals(salesReader, reader)
                ? result.Value : null;
    }

    private async Task<SalesOrderDetail?> ShowOrderAsync(Guid orderId)
    {
        Dalvodor.Windows.ClientGate.Domain.Sales.ISalesReader? salesReader = reader;
        if (!live)
            return sample?.OrderDetails.GetValueOrDefault(orderId);

        if (salesReader is null)
            return null;

        int loadGeneration = this.loadGeneration;
        CellResult<SalesOrderDetail> result =
            await salesReader.GetOrderAsync(orderId);

        return result.Ok
            && loadGeneration == this.loadGeneration
            && ReferenceEquals(salesReader, reader)
                ? result.Value : null;
    }
}
