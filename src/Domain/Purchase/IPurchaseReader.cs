namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// Seam between the purchase buyer views and where purchasing data comes from.
/// </summary>
public interface IPurchaseReader
{
    /// <summary>Command-centre figures for the period the server selects.</summary>
    Task<CellResult<PurchaseSummary>> SummarizeAsync(Guid legalEntityId,
        CancellationToken cancellationToken = default);

    /// <summary>Purchase orders, optionally narrowed by supplier or state.</summary>
    Task<CellResult<IReadOnlyList<PurchaseOrderSummary>>> ListOrdersAsync(
        Guid legalEntityId, Guid? supplierId = null, string? state = null,
        CancellationToken cancellationToken = default);

    /// <summary>The full order.</summary>
    Task<CellResult<PurchaseOrderDetail>> GetOrderAsync(Guid orderId,
        CancellationToken cancellationToken = default);

    /// <summary>Goods receipts (GRN); unbilledOnly narrows to receipts still
    /// awaiting a supplier bill.</summary>
    Task<CellResult<IReadOnlyList<GoodsReceiptSummary>>> ListReceiptsAsync(
        Guid legalEntityId, Guid? supplierId = null, Guid? orderId = null,
        bool unbilledOnly = false,
        CancellationToken cancellationToken = default);

    /// <summary>A receipt with its lines.</summary>
    Task<CellResult<GoodsReceiptDetail>> GetReceiptAsync(Guid receiptId,
        CancellationToken cancellationToken = default);

    /// <summary>Supplier bills; outstandingOnly narrows to bills with a balance
    /// still to pay.</summary>
    Task<CellResult<IReadOnlyList<SupplierBillSummary>>> ListBillsAsync(
        Guid legalEntityId, Guid? supplierId = null, bool outstandingOnly = false,
        CancellationToken cancellationToken = default);

    /// <summary>A single supplier bill.</summary>
    Task<CellResult<SupplierBillDetail>> GetBillAsync(Guid billId,
        CancellationToken cancellationToken = default);

    /// <summary>Supplier payments — cash paid out against supplier balances.</summary>
    Task<CellResult<IReadOnlyList<SupplierPayment>>> ListPaymentsAsync(
        Guid legalEntityId, Guid? supplierId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Purchase returns, optionally narrowed to one supplier; a null supplierId lists returns
    /// across every supplier of the entity.
    /// </summary>
    Task<CellResult<IReadOnlyList<PurchaseReturn>>> ListReturnsAsync(Guid legalEntityId,
        Guid? supplierId = null, CancellationToken cancellationToken = default);

    /// <summary>Supplier accounts.</summary>
    Task<CellResult<IReadOnlyList<SupplierAccount>>> ListSuppliersAsync(Guid legalEntityId,
        CancellationToken cancellationToken = default);

    /// <summary>The effective purchasing policy.</summary>
    Task<CellResult<PurchaseSettings>> GetSettingsAsync(Guid legalEntityId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Accounting references the purchase views need when choosing posting accounts, scoped to one
    /// legal entity.
    /// </summary>
    Task<CellResult<PurchaseAccountingReferences>> GetAccountingReferencesAsync(
        Guid legalEntityId, CancellationToken cancellationToken = default);

    // —— Request: the buyer's initiating actions.

    Task<CellResult<PurchaseDocumentCreated>> CreateOrderAsync(NewPurchaseOrder order,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancelling an order moves it to another state rather than deleting it; reason may be null,
    /// and the new state comes back in the result.
    /// </summary>
    Task<CellResult<PurchaseStateChanged>> CancelOrderAsync(Guid orderId, string? reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Closing an order also returns only the state change, so callers refresh the order themselves
    /// if they need its lines.
    /// </summary>
    Task<CellResult<PurchaseStateChanged>> CloseOrderAsync(Guid orderId, string? reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a goods receipt and returns the created document; reads of receipts awaiting a bill
    /// depend on these records.
    /// </summary>
    Task<CellResult<PurchaseDocumentCreated>> ReceiveGoodsAsync(NewGoodsReceipt receipt,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reversing a receipt is a state change on the existing receipt, with an optional reason.
    /// </summary>
    Task<CellResult<PurchaseStateChanged>> ReverseReceiptAsync(Guid receiptId, string? reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks for a bill preview from a request, so the buyer can check figures before
    /// RecordBillAsync commits them.
    /// </summary>
    Task<CellResult<BillPreview>> PreviewBillAsync(BillPreviewRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Commits a supplier bill; its result type differs from the preview, so a preview is not a
    /// recorded bill.
    /// </summary>
    Task<CellResult<SupplierBillRecorded>> RecordBillAsync(NewSupplierBill bill,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reverses a recorded bill by id, with an optional reason, reporting only the state change.
    /// </summary>
    Task<CellResult<PurchaseStateChanged>> ReverseBillAsync(Guid billId, string? reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records cash paid out to a supplier; the payment list reads these back.
    /// </summary>
    Task<CellResult<SupplierPaymentRecorded>> RecordPaymentAsync(NewSupplierPayment payment,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records goods sent back to a supplier.
    /// </summary>
    Task<CellResult<PurchaseReturnRecorded>> ReturnGoodsAsync(NewPurchaseReturn purchaseReturn,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves posting accounts and returns the effective settings, which callers should use in place
    /// of what they sent.
    /// </summary>
    Task<CellResult<PurchaseSettings>> SetSettingsAsync(PurchasePostingAccounts accounts,
        CancellationToken cancellationToken = default);
}
