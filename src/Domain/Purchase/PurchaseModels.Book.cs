/*
 * One immutable record gathers a purchase summary with read-only lists of orders, receipts, bills,
 * payments, returns and supplier accounts.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

public sealed record PurchaseBook(
    PurchaseSummary Summary,
    IReadOnlyList<PurchaseOrderSummary> Orders,
    IReadOnlyList<GoodsReceiptSummary> Receipts,
    IReadOnlyList<SupplierBillSummary> Bills,
    IReadOnlyList<SupplierPayment> Payments,
    IReadOnlyList<PurchaseReturn> Returns,
    IReadOnlyList<SupplierAccount> Suppliers);
