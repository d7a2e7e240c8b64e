/*
 * Declares the sales contract as a single interface of asynchronous calls, each returning a
 * CellResult and each taking an optional CancellationToken. Reads are keyed by a legal entity id
 * for summaries, lists, settings and references, or by a document id for a single order or
 * invoice. Actions take a request object or an order id and return a result type that describes
 * what was recorded or how an order's state changed. Settings and print settings each have a get
 * and set pair.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// Seam between the sales seller views and where sales data comes from.
/// </summary>
public interface ISalesReader
{
    /// <summary>Command-centre figures for the period the server selects.</summary>
    Task<CellResult<SalesSummary>> SummarizeAsync(Guid legalEntityId,
        CancellationToken cancellationToken = default);

    /// <summary>Sales orders, optionally narrowed by customer or state.</summary>
    Task<CellResult<IReadOnlyList<SalesOrderSummary>>> ListOrdersAsync(
        Guid legalEntityId, Guid? customerId = null, string? state = null,
        CancellationToken cancellationToken = default);

    /// <summary>The full order.</summary>
    Task<CellResult<SalesOrderDetail>> GetOrderAsync(Guid orderId,
        CancellationToken cancellationToken = default);

    /// <summary>Invoices; outstandingOnly narrows to invoices with a balance
    /// still to collect.</summary>
    Task<CellResult<IReadOnlyList<SalesInvoiceSummary>>> ListInvoicesAsync(
        Guid legalEntityId, Guid? customerId = null, bool outstandingOnly = false,
        CancellationToken cancellationToken = default);

    /// <summary>A single invoice.</summary>
    Task<CellResult<SalesInvoiceDetail>> GetInvoiceAsync(Guid invoiceId,
        CancellationToken cancellationToken = default);

    /// <summary>Customer receipts — cash against customer balances.</summary>
    Task<CellResult<IReadOnlyList<CustomerReceipt>>> ListReceiptsAsync(
        Guid legalEntityId, Guid? customerId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sales returns for the legal entity; customerId defaults to null, matching the other list
    /// calls that take a customer filter.
    /// </summary>
    Task<CellResult<IReadOnlyList<SalesReturn>>> ListReturnsAsync(Guid legalEntityId,
        Guid? customerId = null, CancellationToken cancellationToken = default);

    /// <summary>Customer accounts.</summary>
    Task<CellResult<IReadOnlyList<CustomerAccount>>> ListCustomersAsync(Guid legalEntityId,
        CancellationToken cancellationToken = default);

    /// <summary>The effective sales policy.</summary>
    Task<CellResult<SalesSettings>> GetSettingsAsync(Guid legalEntityId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Accounting references for the legal entity, returned in the same CellResult wrapper as the
    /// settings reads.
    /// </summary>
    Task<CellResult<SalesAccountingReferences>> GetAccountingReferencesAsync(Guid legalEntityId,
        CancellationToken cancellationToken = default);

    /// <summary>The active print profile for this workspace.</summary>
    Task<CellResult<PrintSettings>> GetPrintSettingsAsync(Guid legalEntityId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike GetPrintSettingsAsync, this takes no legal entity id, only the whole PrintSettings
    /// object, and returns the same type.
    /// </summary>
    Task<CellResult<PrintSettings>> SetPrintSettingsAsync(PrintSettings settings,
        CancellationToken cancellationToken = default);

    // —— Request: the seller's initiating actions ——————————————————————————————

    Task<CellResult<SalesOrderCreated>> CreateOrderAsync(NewSalesOrder order,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirming takes only the order id, while cancel and close below also carry an optional
    /// reason.
    /// </summary>
    Task<CellResult<SalesOrderStateChanged>> ConfirmOrderAsync(Guid orderId,
        CancellationToken cancellationToken = default);

    Task<CellResult<SalesOrderStateChanged>> CancelOrderAsync(Guid orderId, string? reason,
        CancellationToken cancellationToken = default);

    Task<CellResult<SalesOrderStateChanged>> CloseOrderAsync(Guid orderId, string? reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Preview and record both take NewSalesInvoice, so one request object can be previewed first
    /// and then recorded unchanged.
    /// </summary>
    Task<CellResult<InvoicePreview>> PreviewInvoiceAsync(NewSalesInvoice invoice,
        CancellationToken cancellationToken = default);

    Task<CellResult<SalesInvoiceRecorded>> RecordInvoiceAsync(NewSalesInvoice invoice,
        CancellationToken cancellationToken = default);

    Task<CellResult<CustomerReceiptRecorded>> RecordReceiptAsync(NewCustomerReceipt receipt,
        CancellationToken cancellationToken = default);

    Task<CellResult<SalesReturnRecorded>> ReturnGoodsAsync(NewSalesReturn salesReturn,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes SalesPostingSettings but returns SalesSettings, the same type GetSettingsAsync
    /// returns.
    /// </summary>
    Task<CellResult<SalesSettings>> SetSettingsAsync(SalesPostingSettings settings,
        CancellationToken cancellationToken = default);
}
