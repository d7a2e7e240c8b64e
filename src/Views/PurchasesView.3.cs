/*
 * Turns the receipts checked in Checks into bill lines, handling one receipt at a time in
 * sequence. Returns against a receipt are added as extra lines, a tax choice is made over the
 * combined lines, and BillLines builds the result. Any refusal returns null for the whole call,
 * which drops the lines gathered from earlier receipts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Dalvodor.Windows.ClientGate.Api;
using Dalvodor.Windows.ClientGate.Db;
using Dalvodor.Windows.ClientGate.Domain.Accounting;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Domain.Tax;
using Dalvodor.Windows.ClientGate.Printing;
using LegalEntity = Dalvodor.Windows.ClientGate.Domain.Ledger.LegalEntity;
using TaxRateReference = Dalvodor.Windows.ClientGate.Domain.Masters.TaxRateReference;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Purchases: the buy-side desk. Its register scrolls order → receipt → bill → payment as one stream.
/// </summary>
public partial class PurchasesView : UserControl
{

    #region FormRead
    /// <summary>What the form expects before its fields become a filing.</summary>
    private sealed record FormRead(string Name, int Line, int Slot, decimal Quantity, long? Amount,
        string Lot, List<string> Serials);

    #endregion

    #region private async Task<List<BillLineInput>?> StackedLines(FormRead read)
    /// <summary>Fetches each checked receipt with its returns and assembles the bill lines for it.</summary>
    private async Task<List<BillLineInput>?> StackedLines(FormRead read)
    {
        List<BillLineInput> lines = [];
        foreach (DocumentCheck check in Checks.Where(check => check.Checked))
        {
            GoodsReceiptDetail receipt = await _api.Receipt(check.Id);
            IReadOnlyList<PurchaseReturn> drafts = await _api.Returns(receipt.ReceiptId);
            List<GoodsReceiptLine> returned = [];
            // Receipts without returns skip both the order lookup and the currency check.
            if (drafts.Count > 0)
            {
                PurchaseOrderDetail order = await OrderFor(receipt);
                // A receipt may carry returns only when its order is in the rupee currency. Any
                // other currency stops the whole bill with a status message.
                if (order.Currency != TaxRuleCache.RupeeCurrency)
                {
                    Status("Receipt " + check.Reference + " carries returns, and a billed return sends stock out in base units.");
                    return null;
                }
                foreach (PurchaseReturn purchaseReturn in drafts.Where(purchaseReturn => purchaseReturn.ReceiptId == receipt.ReceiptId))
                {
                    foreach (GoodsReceiptLine line in purchaseReturn.Lines)
                    {
                        // The sign multiplier sets the direction of the quantity, so a sign of -1
                        // turns 5 into -5. The charge share is zeroed so that no charges are
                        // apportioned to returned lines.
                        returned.Add(line with { Quantity = line.Quantity * purchaseReturn.StockSign, ChargeShareMinor = 0 });
                    }
                }
            }
            // Tax is chosen over receipt and return lines together, and a null choice aborts.
            TaxChoice? charges = IstructTax(receipt.Lines.Concat(returned), $"receipt {check.Reference}");
            if (charges == null)
            {
                return null;
            }
            // With no returns, the receipt's own lines are passed through as they are.
            lines.AddRange(BillLines(receipt, returned.Count == 0 ? receipt.Lines : [.. receipt.Lines, .. returned], charges, $"receipt {check.Reference}"));
        }
        return lines;
    }
    #endregion

}
