/*
 * Reads purchase orders, supplier bills and goods receipts, either from the in-memory sample (when
 * not live) or from the live reader, and then fills parts of the view from them. Live reads
 * snapshot `loadGeneration` and `reader` before awaiting and return null if either has changed by
 * the time the answer arrives. `RenderOrderBarAsync` looks up the supplier chosen on a new order
 * through a cache, then sets its state, payment-terms text and hint before redrawing the order
 * preview. `RenderDetailAsync` fills `DetailHost` with a bill's facts, lines and links to its
 * receipts and payments, but only while its generation still matches `detailGeneration`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
namespace Dalvodor.Windows.ClientGate.Views
{
    public partial class PurchasesView : UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        async Task<PurchaseOrderDetail?> ReadOrderAsync(Guid orderId)
        {
            // Sample mode: a null sample or an unknown id both give null through the
            // null-conditional and `GetValueOrDefault`.
            if (!live)
            {
                return sample?.OrderDetails.GetValueOrDefault(orderId);
            }
            else
            {
                // Copied to a local so the same instance can be compared with the field once the
                // await finishes.
                IPurchaseReader? reader = this.reader;
                if (reader == null)
                {
                    return null;
                }
                else
                {
                    int loadGeneration = this.loadGeneration;
                    CellResult<PurchaseOrderDetail> cellResult = await reader.GetOrderAsync(orderId);
                    // A failed read and a stale one both give null. For example, generation 4 is
                    // captured and a reload moves the field to 5 during the await, so the answer
                    // is dropped even when Ok.
                    return cellResult.Ok && loadGeneration == this.loadGeneration && reader == this.reader ? cellResult.Value : null;
                }
            }
        }
        /// <summary>
        /// Same sample-or-live pattern and staleness rule as `ReadOrderAsync`, for a supplier bill.
        /// </summary>
        async Task<SupplierBillDetail?> ReadBillAsync(Guid billId)
        {
            if (!live)
            {
                return sample?.BillDetails.GetValueOrDefault(billId);
            }
            else
            {
                IPurchaseReader? reader = this.reader;
                if (reader == null)
                {
                    return null;
                }
                else
                {
                    int loadGeneration = this.loadGeneration;
                    CellResult<SupplierBillDetail> cellResult = await reader.GetBillAsync(billId);
                    return cellResult.Ok && loadGeneration == this.loadGeneration && reader == this.reader ? cellResult.Value : null;
                }
            }
        }
        /// <summary>
        /// Same sample-or-live pattern and staleness rule as `ReadOrderAsync`, for a goods receipt.
        /// </summary>
        async Task<GoodsReceiptDetail?> ReadReceiptAsync(Guid receiptId)
        {
            if (!live)
            {
                return sample?.ReceiptDetails.GetValueOrDefault(receiptId);
            }
            else
            {
                IPurchaseReader? reader = this.reader;
                if (reader == null)
                {
                    return null;
                }
                else
                {
                    int loadGeneration = this.loadGeneration;
                    CellResult<GoodsReceiptDetail> cellResult = await reader.GetReceiptAsync(receiptId);
                    return cellResult.Ok && loadGeneration == this.loadGeneration && reader == this.reader ? cellResult.Value : null;
                }
            }
        }
        async Task RenderOrderBarAsync()
        {
            // The captured form state is checked with `IsCurrent` after each await, so a supplier
            // answer that arrives after the form has changed is ignored.
            PurchasesView.FormRead? capture = CaptureFormRead();
            if (capture == null)
                return;
            // Only a new order with a supplier picked gets a supplier lookup; otherwise nothing
            // here changes.
            if (form == PurchasesView.PurchaseForm.NewOrder && SupplierInput.SelectedItem is SupplierChoice choice)
            {
                Domain.Masters.Party? supplier;
                // The cache also stores null for a failed read, so that supplier is not asked for
                // again. With no masters reader, `supplier` stays null and nothing is cached.
                if (!supplierCache.TryGetValue(choice.Id, out supplier))
                {
                    IMastersReader? masters = this.masters;
                    if (masters != null)
                    {
                        CellResult<Domain.Masters.Party> result = await masters.GetPartyAsync(choice.Id, CancellationToken.None);
                        if (!IsCurrent(capture))
                            return;
                        supplier = result.Ok ? result.Value : null;
                        supplierCache[choice.Id] = supplier;
                    }
                }
                // Checked again because the user may have changed form or supplier while the
                // lookup was awaited.
                if (IsCurrent(capture) && form == PurchasesView.PurchaseForm.NewOrder && SupplierInput.SelectedItem == choice)
                {
                    // The first registration's state code is used. A missing supplier or an empty
                    // registration list gives null, which the hint below treats as not
                    // GST-registered.
                    supplierState = supplier == null || supplier.Registrations == null || supplier.Registrations.Count <= 0 ? null : supplier.Registrations[0].StateCode;
                    orderTermsText = supplier?.CurrentSupplierTerms == null ? "Payment on the company's usual terms; set this supplier's own in Master data." : $"Payment within {supplier!.CurrentSupplierTerms!.CreditDays} days of the bill, the supplier's terms.";
                    // Four cases: no supplier gives an empty hint, no state gives the
                    // not-registered text, no terms gives the GSTIN alone, and otherwise the GSTIN
                    // plus credit days.
                    SupplierHint.Text = supplier == null ? string.Empty : supplierState == null ? "Not registered for GST: no GST is charged on its invoices." : supplier.CurrentSupplierTerms == null ? "GSTIN " + supplier.Registrations![0].Gstin : $"GSTIN {supplier.Registrations![0].Gstin}  ·  pays in {supplier.CurrentSupplierTerms.CreditDays} days";
                    this.RenderOrderPreview();
                }
            }
        }
        /// <summary>
        /// The caller passes the generation current at the time of the request. If another detail
        /// request bumps `detailGeneration` before the bill arrives, this result is dropped without
        /// touching the pane.
        /// </summary>
        async void RenderDetailAsync(PurchaseRow row, int generation)
        {
            SupplierBillDetail? billDetail = await this.ReadBillAsync(row.Id);
            if (generation == detailGeneration)
            {
                if (billDetail == null)
                {
                    // This runs for a failed read and also when a live reload made the read stale.
                    PaneFacts.Note(this, DetailHost, "The bill could not be read from the cell.");
                }
                else
                {
                    // The bill is kept in `detail` before the pane is built from it.
                    detail = billDetail;
                    PaneFacts.Heading(this, DetailHost, "Invoice");
                    PaneFacts.PillFact(this, DetailHost, "State", row.StateLabel, Tone(row.StateTone));
                    PaneFacts.Fact(this, DetailHost, "Supplier's no.", $"{billDetail.SupplierInvoiceNumber} of {billDetail.SupplierInvoiceDate:dd MMM yyyy}", false);
                    PaneFacts.Fact(this, DetailHost, "Bill date", billDetail.BillDate.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
                    PaneFacts.Fact(this, DetailHost, "Due on", billDetail.DueOn.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
                    PaneFacts.Fact(this, DetailHost, "Goods", PurchaseWords.Rupees(billDetail.TaxableMinor), false);
                    // Any `TaxSplit` value other than "intra" or "inter" is shown as no GST.
                    if (billDetail.TaxSplit == "intra")
                        PaneFacts.Fact(this, DetailHost, "CGST + SGST", $"{PurchaseWords.Rupees(billDetail.CgstMinor)} + {PurchaseWords.Rupees(billDetail.SgstMinor)}", false);
                    else if (billDetail.TaxSplit == "inter")
                        PaneFacts.Fact(this, DetailHost, "IGST", PurchaseWords.Rupees(billDetail.IgstMinor), false);
                    else
                        PaneFacts.Fact(this, DetailHost, "GST", "none", false);
                    // A zero round-off is left out. Otherwise the format's sections give an
                    // explicit sign, so −37 minor units show as "−0.37" and 50 show as "+0.50".
                    if (billDetail.RoundOffMinor != 0L)
                        PaneFacts.Fact(this, DetailHost, "Round-off", (billDetail.RoundOffMinor / 100m).ToString("+0.00;−0.00"), false);
                    PaneFacts.Fact(this, DetailHost, "Total", PurchaseWords.Rupees(billDetail.TotalMinor), false);
                    // Paid and owing amounts are shown only for posted bills. For any other state
                    // they are left out.
                    if (billDetail.State == "posted")
                    {
                        PaneFacts.Fact(this, DetailHost, "Paid", billDetail.PaidMinor == 0L ? "nothing yet" : PurchaseWords.Rupees(billDetail.PaidMinor), false);
                        // Nothing owing reads as good; an amount owing reads as critical once the due
                        // date is before asAt, and as a warning while it is not yet due.
                        PaneFacts.PillFact(this, DetailHost, "Owing", PurchaseWords.Rupees(billDetail.OutstandingMinor), billDetail.OutstandingMinor == 0L ? TileTone.Good : (billDetail.DueOn < asAt ? TileTone.Critical : TileTone.Warning));
                    }
                    if (billDetail.Notes != null && billDetail.Notes.Length > 0)
                        PaneFacts.Fact(this, DetailHost, "Notes", billDetail.Notes, false);
                    if (billDetail.ReversalReason != null && billDetail.ReversalReason.Length > 0)
                        PaneFacts.Fact(this, DetailHost, "Undone because", billDetail.ReversalReason, false);
                    PaneFacts.Heading(this, DetailHost, "Lines");
                    // Each bill line shows quantity × rate and its tax-rate label, with the
                    // taxable amount and its tax beside it. The item code is used when the line
                    // has no name.
                    this.Lines(billDetail.Lines.Select(line => new PaneLine(line.ItemName ?? line.ItemCode, string.Create(CultureInfo.CurrentCulture, $"{PurchaseWords.Quantity(line.Quantity, line.UqcCode)} × ₹{(line.RateMinor / 100m):N2}  ·  {PurchaseWords.TaxRateLabel(line.TaxRateBp)}"), PurchaseWords.Rupees(line.TaxableMinor), string.Create(CultureInfo.CurrentCulture, $"+ {PurchaseWords.Rupees(line.TaxMinor)} tax"))));
                    PaneFacts.Heading(this, DetailHost, "Chain");
                    // Several lines can come from one receipt, so each receipt is linked once,
                    // using the receipt number of the first line that carries it.
                    foreach (Guid receiptId in billDetail.Lines.Select(line => line.ReceiptId).Distinct())
                    {
                        string number = billDetail.Lines.First(line => line.ReceiptId == receiptId).ReceiptNumber;
                        this.Link("receipt", receiptId, $"Receipt {number}");
                    }
                    // The empty-settlements note reads as reversed for any state other than
                    // "posted".
                    if (billDetail.Settlements.Count == 0)
                        PaneFacts.Note(this, DetailHost, billDetail.State == "posted" ? "No payment against it yet." : "Reversed; nothing was paid against it.");
                    foreach (BillSettlement settlement in billDetail.Settlements)
                    {
                        // The payment number comes from the loaded book. When the book is null or
                        // holds no matching payment, the generic "Payment" label is used instead.
                        SupplierPayment? supplierPayment = book?.Payments.FirstOrDefault(payment => payment.PaymentId == settlement.PaymentId);
                        string paymentNumber = supplierPayment?.Number ?? "Payment";
                        string paidOn = settlement.PaidOn.ToString("dd MMM");
                        string amount = PurchaseWords.Rupees(settlement.AmountMinor);
                        string reference = settlement.Reference;
                        // The reference part is added only when the reference is non-empty.
                        string referencePart = reference != null && reference.Length > 0 ? "  ·  " + settlement.Reference : string.Empty;
                        this.Link("payment", settlement.PaymentId, $"{paymentNumber}  ·  {paidOn}  ·  {amount}{referencePart}");
                    }
                }
            }
        }
    }
}
