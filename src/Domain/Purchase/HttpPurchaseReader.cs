using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// The client's edge onto the tenant cell's purchase API: the suppliers, purchase orders, goods receipts,
/// supplier bills, payments and returns the cell holds, and the writes that create or reverse them there.
/// </summary>
public sealed class HttpPurchaseReader : IPurchaseReader
{
    private const string Root = "api/v1/purchase";

    private readonly CellClient client;

    /// <param name="cell">The HTTP connection to the tenant cell; the cell's base address names its host.</param>
    /// <param name="tenantId">The tenant whose boundary the session shows.</param>
    /// <param name="bearer">Yields the interactive session token.</param>
    public HttpPurchaseReader(HttpClient cell, Guid tenantId, Func<CancellationToken, Task<string>> bearer)
    {
        // All reads and writes go through this one CellClient, which holds the tenant id and the
        // token source for every request.
        client = new CellClient(cell, tenantId, bearer);
    }

    /// <summary>The firm's purchase summary.</summary>
    public Task<CellResult<PurchaseSummary>> SummarizeAsync(Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<PurchaseSummary>($"{Root}/summary?legalEntityId={legalEntityId:D}", cancellationToken);

    /// <summary>
    /// The firm's purchase orders, optionally from one supplier or in one lifecycle state.
    /// </summary>
    public Task<CellResult<IReadOnlyList<PurchaseOrderSummary>>> ListOrdersAsync(
        Guid legalEntityId, Guid? supplierId = null, string? state = null, CancellationToken cancellationToken = default)
    {
        StringBuilder query = Query("orders", legalEntityId, supplierId);
        Append(query, "state", state);
        return client.GetAsync<IReadOnlyList<PurchaseOrderSummary>>(query.ToString(), cancellationToken);
    }

    /// <summary>A purchase order with its lines.</summary>
    public Task<CellResult<PurchaseOrderDetail>> GetOrderAsync(Guid orderId, CancellationToken cancellationToken = default) =>
        client.GetAsync<PurchaseOrderDetail>($"{Root}/orders/{orderId:D}", cancellationToken);

    /// <summary>
    /// The firm's goods receipts, optionally from one supplier or against one order; <paramref name="unbilledOnly"/>
    /// restricts them to those not yet billed.
    /// </summary>
    public Task<CellResult<IReadOnlyList<GoodsReceiptSummary>>> ListReceiptsAsync(
        Guid legalEntityId, Guid? supplierId = null, Guid? orderId = null, bool unbilledOnly = false,
        CancellationToken cancellationToken = default)
    {
        StringBuilder query = Query("receipts", legalEntityId, supplierId);
        // An order filter is added only when given; as a Guid it needs no escaping.
        if (orderId is { } ordering)
        {
            query.Append(CultureInfo.InvariantCulture, $"&orderId={ordering:D}");
        }

        // The flag is sent only when set, so a false value leaves the filter out of the query
        // entirely.
        if (unbilledOnly)
        {
            query.Append("&unbilled=true");
        }

        return client.GetAsync<IReadOnlyList<GoodsReceiptSummary>>(query.ToString(), cancellationToken);
    }

    /// <summary>A goods receipt with its lines.</summary>
    public Task<CellResult<GoodsReceiptDetail>> GetReceiptAsync(Guid receiptId, CancellationToken cancellationToken = default) =>
        client.GetAsync<GoodsReceiptDetail>($"{Root}/receipts/{receiptId:D}", cancellationToken);

    /// <summary>
    /// The firm's supplier bills, optionally from one supplier or only the outstanding ones.
    /// </summary>
    public Task<CellResult<IReadOnlyList<SupplierBillSummary>>> ListBillsAsync(
        Guid legalEntityId, Guid? supplierId = null, bool outstandingOnly = false, CancellationToken cancellationToken = default)
    {
        StringBuilder query = Query("bills", legalEntityId, supplierId);
        // As with receipts, the flag is sent only when set.
        if (outstandingOnly)
        {
            query.Append("&outstanding=true");
        }

        return client.GetAsync<IReadOnlyList<SupplierBillSummary>>(query.ToString(), cancellationToken);
    }

    /// <summary>A supplier bill with its lines.</summary>
    public Task<CellResult<SupplierBillDetail>> GetBillAsync(Guid billId, CancellationToken cancellationToken = default) =>
        client.GetAsync<SupplierBillDetail>($"{Root}/bills/{billId:D}", cancellationToken);

    /// <summary>The firm's payments to its suppliers, optionally to one supplier.</summary>
    public Task<CellResult<IReadOnlyList<SupplierPayment>>> ListPaymentsAsync(
        Guid legalEntityId, Guid? supplierId = null, CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<SupplierPayment>>(
            Query("payments", legalEntityId, supplierId).ToString(), cancellationToken);

    /// <summary>The firm's goods returned to suppliers, optionally to one supplier.</summary>
    public Task<CellResult<IReadOnlyList<PurchaseReturn>>> ListReturnsAsync(
        Guid legalEntityId, Guid? supplierId = null, CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<PurchaseReturn>>(
            Query("returns", legalEntityId, supplierId).ToString(), cancellationToken);

    /// <summary>The firm's suppliers.</summary>
    public Task<CellResult<IReadOnlyList<SupplierAccount>>> ListSuppliersAsync(
        Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<SupplierAccount>>($"{Root}/suppliers?legalEntityId={legalEntityId:D}", cancellationToken);

    /// <summary>
    /// The firm's purchase posting setup — the ledger accounts purchase journals debit or credit.
    /// </summary>
    public Task<CellResult<PurchaseSettings>> GetSettingsAsync(Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<PurchaseSettings>($"{Root}/settings?legalEntityId={legalEntityId:D}", cancellationToken);

    /// <summary>
    /// The chart accounts a firm's purchase documents need, resolved to their ledger-account ids.
    /// </summary>
    public Task<CellResult<PurchaseAccountingReferences>> GetAccountingReferencesAsync(
        Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<PurchaseAccountingReferences>(
            $"{Root}/accounting-references?legalEntityId={legalEntityId:D}", cancellationToken);

    /// <summary>
    /// Create a purchase order (<c>POST api/v1/purchase/orders</c>), under the order's own id as idempotency key.
    /// </summary>
    public async Task<CellResult<PurchaseDocumentCreated>> CreateOrderAsync(NewPurchaseOrder order, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        string content = JsonSerializer.Serialize(new
        {
            order.LegalEntityId,
            order.SupplierId,
            OrderedOn = Day(order.OrderedOn),
            ExpectedOn = Day(order.ExpectedOn),
            Notes = Blank(order.Notes),
            order.DeliverToWarehouseId,
            SupplierReference = Blank(order.SupplierReference),
            Lines = order.Lines.Select(line => new
            {
                line.ItemId,
                line.Quantity,
                UqcCode = Blank(line.UqcCode),
                line.RateMinor,
                line.DiscountBp,
                line.TaxRateBp,
            }),
        }, CellClient.Json);

        // The order's own id is passed as the idempotency key, so resending the same
        // NewPurchaseOrder after a timeout names the same write instead of drafting a second
        // order.
        CellResult<OrderCreatedBody> sent = await client.SendAsync<OrderCreatedBody>(
                HttpMethod.Post, $"{Root}/orders", content, cancellationToken, order.OrderId)
            .ConfigureAwait(false);
        // The reply body carries only the new order's id and number; it is narrowed to the shared
        // PurchaseDocumentCreated so callers see one shape for orders and receipts. A failure
        // keeps the cell's failure and carries no value.
        return sent.Ok
            ? new CellResult<PurchaseDocumentCreated>(new PurchaseDocumentCreated(sent.Value!.OrderId, sent.Value.Number), null)
            : new CellResult<PurchaseDocumentCreated>(null, sent.Failure);
    }

    /// <summary>
    /// Cancel a purchase order (<c>POST api/v1/purchase/orders/{id}/cancel</c>), with an optional reason.
    /// </summary>
    public Task<CellResult<PurchaseStateChanged>> CancelOrderAsync(
        Guid orderId, string? reason, CancellationToken cancellationToken = default) =>
        client.SendAsync<PurchaseStateChanged>(HttpMethod.Post,
            $"{Root}/orders/{orderId:D}/cancel", Reason(reason), cancellationToken, Guid.CreateVersion7());

    /// <summary>
    /// Close a purchase order (<c>POST api/v1/purchase/orders/{id}/close</c>), with an optional reason.
    /// </summary>
    public Task<CellResult<PurchaseStateChanged>> CloseOrderAsync(
        Guid orderId, string? reason, CancellationToken cancellationToken = default) =>
        client.SendAsync<PurchaseStateChanged>(HttpMethod.Post,
            $"{Root}/orders/{orderId:D}/close", Reason(reason), cancellationToken, Guid.CreateVersion7());

    /// <summary>
    /// Receive goods into stock (<c>POST api/v1/purchase/receipts</c>), under the receipt's own id as idempotency key.
    /// </summary>
    public async Task<CellResult<PurchaseDocumentCreated>> ReceiveGoodsAsync(NewGoodsReceipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        string content = JsonSerializer.Serialize(new
        {
            receipt.LegalEntityId,
            receipt.SupplierId,
            receipt.OrderId,
            receipt.WarehouseId,
            ChallanNumber = receipt.ChallanNumber.Trim(),
            ChallanDate = Day(receipt.ChallanDate),
            ReceivedOn = Day(receipt.ReceivedOn),
            receipt.ChargesMinor,
            Notes = Blank(receipt.Notes),
            Transporter = Blank(receipt.Transporter),
            VehicleNumber = Blank(receipt.VehicleNumber),
            EwayBillNumber = Blank(receipt.EwayBillNumber),
            Lines = receipt.Lines.Select(line => new
            {
                line.OrderLineNo,
                line.ItemId,
                line.Quantity,
                UqcCode = Blank(line.UqcCode),
                line.RateMinor,
                LotCode = Blank(line.LotCode),
                Serials = line.Serials is { Count: > 0 } ? line.Serials : null,
                line.SerialModelAliasId,
            }),
        }, CellClient.Json);

        // As with orders, the receipt's own id is the idempotency key, so a resent receipt does
        // not take goods into stock twice.
        CellResult<ReceiptCreatedBody> sent = await client.SendAsync<ReceiptCreatedBody>(
                HttpMethod.Post, $"{Root}/receipts", content, cancellationToken, receipt.ReceiptId)
            .ConfigureAwait(false);
        return sent.Ok
            ? new CellResult<PurchaseDocumentCreated>(new PurchaseDocumentCreated(sent.Value!.ReceiptId, sent.Value.Number), null)
            : new CellResult<PurchaseDocumentCreated>(null, sent.Failure);
    }

    /// <summary>
    /// Reverse a goods receipt (<c>POST api/v1/purchase/receipts/{id}/reverse</c>), with an optional reason.
    /// </summary>
    public Task<CellResult<PurchaseStateChanged>> ReverseReceiptAsync(
        Guid receiptId, string? reason, CancellationToken cancellationToken = default) =>
        client.SendAsync<PurchaseStateChanged>(HttpMethod.Post,
            $"{Root}/receipts/{receiptId:D}/reverse", Reason(reason), cancellationToken, Guid.CreateVersion7());

    /// <summary>
    /// Preview a supplier bill (<c>POST api/v1/purchase/bills/preview</c>) without recording it.
    /// </summary>
    public Task<CellResult<BillPreview>> PreviewBillAsync(BillPreviewRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        string content = JsonSerializer.Serialize(new
        {
            request.LegalEntityId,
            request.SupplierId,
            request.TaxSplit,
            request.TotalMinor,
            Lines = request.Lines.Select(line => new { line.ReceiptId, line.LineNo, line.RateMinor, line.TaxRateBp }),
        }, CellClient.Json);
        // A preview records nothing, so it is sent without an idempotency key.
        return client.SendAsync<BillPreview>(HttpMethod.Post, $"{Root}/bills/preview", content, cancellationToken);
    }

    /// <summary>
    /// Record a supplier bill (<c>POST api/v1/purchase/bills</c>), under the bill's own id as idempotency key.
    /// </summary>
    public Task<CellResult<SupplierBillRecorded>> RecordBillAsync(NewSupplierBill bill, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bill);
        string content = JsonSerializer.Serialize(new
        {
            bill.LegalEntityId,
            bill.SupplierId,
            SupplierInvoiceNumber = bill.SupplierInvoiceNumber.Trim(),
            SupplierInvoiceDate = Day(bill.SupplierInvoiceDate),
            BillDate = Day(bill.BillDate),
            DueOn = Day(bill.DueOn),
            bill.TaxSplit,
            bill.TotalMinor,
            Notes = Blank(bill.Notes),
            Lines = bill.Lines.Select(line => new { line.ReceiptId, line.LineNo, line.RateMinor, line.TaxRateBp }),
        }, CellClient.Json);

        // The bill's own id is the idempotency key; the cell's reply is passed through unchanged
        // as SupplierBillRecorded.
        return client.SendAsync<SupplierBillRecorded>(
            HttpMethod.Post, $"{Root}/bills", content, cancellationToken, bill.BillId);
    }

    /// <summary>
    /// Reverse a supplier bill (<c>POST api/v1/purchase/bills/{id}/reverse</c>), with an optional reason.
    /// </summary>
    public Task<CellResult<PurchaseStateChanged>> ReverseBillAsync(
        Guid billId, string? reason, CancellationToken cancellationToken = default) =>
        client.SendAsync<PurchaseStateChanged>(HttpMethod.Post,
            $"{Root}/bills/{billId:D}/reverse", Reason(reason), cancellationToken, Guid.CreateVersion7());

    /// <summary>
    /// Record a payment made to a supplier (<c>POST api/v1/purchase/payments</c>) with its bill allocations,
    /// under the payment's own id as idempotency key.
    /// </summary>
    public Task<CellResult<SupplierPaymentRecorded>> RecordPaymentAsync(NewSupplierPayment payment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payment);
        string content = JsonSerializer.Serialize(new
        {
            payment.LegalEntityId,
            payment.SupplierId,
            PaidOn = Day(payment.PaidOn),
            payment.FromAccountId,
            payment.AmountMinor,
            Reference = Blank(payment.Reference),
            Notes = Blank(payment.Notes),
            Allocations = payment.Allocations.Select(allocation => new { allocation.BillId, allocation.AmountMinor }),
        }, CellClient.Json);

        // The payment's own id is the idempotency key, so a retried payment and its allocations
        // are not recorded twice.
        return client.SendAsync<SupplierPaymentRecorded>(
            HttpMethod.Post, $"{Root}/payments", content, cancellationToken, payment.PaymentId);
    }

    /// <summary>
    /// Return received goods to the supplier (<c>POST api/v1/purchase/returns</c>), under the return's own id
    /// as idempotency key.
    /// </summary>
    public Task<CellResult<PurchaseReturnRecorded>> ReturnGoodsAsync(NewPurchaseReturn purchaseReturn, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(purchaseReturn);
        string content = JsonSerializer.Serialize(new
        {
            purchaseReturn.ReceiptId,
            ReturnedOn = Day(purchaseReturn.ReturnedOn),
            Reason = purchaseReturn.Reason.Trim(),
            Lines = purchaseReturn.Lines.Select(line => new
            {
                line.LineNo,
                line.Quantity,
                Status = Blank(line.Status),
                Serials = line.Serials is { Count: > 0 } ? line.Serials : null,
            }),
        }, CellClient.Json);
        // The return's own id is the idempotency key for the write.
        return client.SendAsync<PurchaseReturnRecorded>(
            HttpMethod.Post, $"{Root}/returns", content, cancellationToken, purchaseReturn.ReturnId);
    }

    /// <summary>
    /// Set this firm's purchase posting setup (<c>PUT api/v1/purchase/settings</c>) — the purchases, input-tax,
    /// payables and payment accounts, and the default due days.
    /// </summary>
    public Task<CellResult<PurchaseSettings>> SetSettingsAsync(PurchasePostingAccounts accounts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        string content = JsonSerializer.Serialize(new
        {
            accounts.LegalEntityId,
            accounts.PurchasesAccountId,
            accounts.InputCgstAccountId,
            accounts.InputSgstAccountId,
            accounts.InputIgstAccountId,
            accounts.PayablesAccountId,
            accounts.PaymentAccountId,
            accounts.DueDays,
        }, CellClient.Json);
        // The PUT replaces the whole posting setup and returns the settings as stored, so every
        // account is sent even when only one changed; it goes without an idempotency key.
        return client.SendAsync<PurchaseSettings>(HttpMethod.Put, $"{Root}/settings", content, cancellationToken);
    }

    /// <summary>
    /// Builds the shared list path and query for one collection; legalEntityId always comes first,
    /// so other filters are appended with '&amp;'. For collection "bills" and no supplier, the
    /// result is "api/v1/purchase/bills?legalEntityId=" followed by the id in D form.
    /// </summary>
    private static StringBuilder Query(string collection, Guid legalEntityId, Guid? supplierId)
    {
        // The invariant culture keeps the text identical on any desktop locale; a Guid in D form
        // is 36 characters of hex digits and hyphens and needs no URL escaping.
        var query = new StringBuilder(string.Create(
            CultureInfo.InvariantCulture, $"{Root}/{collection}?legalEntityId={legalEntityId:D}"));
        if (supplierId is { } supplier)
        {
            query.Append(CultureInfo.InvariantCulture, $"&supplierId={supplier:D}");
        }

        return query;
    }

    /// <summary>
    /// Adds a free-text filter only when it has content; the value is escaped because, unlike the
    /// Guid filters, it may hold '&amp;', '=' or spaces.
    /// </summary>
    private static void Append(StringBuilder query, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            query.Append('&').Append(name).Append('=').Append(Uri.EscapeDataString(value));
        }
    }

    /// <summary>A reversal's reason, absent or blank as a JSON null.</summary>
    private static string Reason(string? reason) => JsonSerializer.Serialize(new { Reason = Blank(reason) }, CellClient.Json);

    /// <summary>
    /// Dates go as ISO yyyy-MM-dd under the invariant culture, so 5 March 2025 is "2025-03-05"
    /// whatever the user's calendar or locale; a null date stays null in the JSON.
    /// </summary>
    private static string? Day(DateOnly? date) =>
        date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Absent or blank text, as a JSON null the cell reads as no value.</summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>The purchase order a drafting call created, on success.</summary>
    private sealed record OrderCreatedBody(Guid OrderId, string Number);

    /// <summary>The goods receipt a receipt call created, on success.</summary>
    private sealed record ReceiptCreatedBody(Guid ReceiptId, string Number);
}
