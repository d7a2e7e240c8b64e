/*
 * Turns Selling operations into HTTP calls on the Sales cell under the api/v1/sales path. All
 * calls go through one shared CellClient, built from the caller's HttpClient, tenant id and
 * bearer-token callback. Reads are GETs that carry their filters in the query string, and each
 * answer comes back wrapped in a CellResult. Writes first shape the caller's record into an
 * anonymous object, serialize it with CellClient.Json and send it as a POST or PUT body, with free
 * text tidied by Blank and dates formatted by Day. The reader keeps no state besides that client,
 * so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// The production head of Selling, over the Sales cell's service port.
/// </summary>
public sealed class HttpSalesReader : ISalesReader
{
    /// <summary>
    /// Every request path starts with this relative prefix.
    /// </summary>
    private const string Root = "api/v1/sales";
    private readonly CellClient client;

    /// <summary>
    /// The bearer callback takes the call's cancellation token and yields the token text; it is
    /// handed to CellClient together with the tenant id.
    /// </summary>
    public HttpSalesReader(HttpClient cell, Guid tenantId, Func<CancellationToken, Task<string>> bearer)
    {
        client = new CellClient(cell, tenantId, bearer);
    }

    /// <summary>
    /// Guids use the "D" format, 32 hex digits in hyphenated groups, which needs no URL escaping.
    /// </summary>
    public Task<CellResult<SalesSummary>> SummarizeAsync(Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<SalesSummary>($"{Root}/summary?legalEntityId={legalEntityId:D}", cancellationToken);

    public Task<CellResult<IReadOnlyList<SalesOrderSummary>>> ListOrdersAsync(
        Guid legalEntityId, Guid? customerId = null, string? state = null, CancellationToken cancellationToken = default)
    {
        // Query supplies the legal-entity filter and the optional customer filter; the state
        // filter is added only when it has non-whitespace text.
        StringBuilder query = Query("orders", legalEntityId, customerId);
        if (!string.IsNullOrWhiteSpace(state))
        {
            // The state text comes from the caller, so it is escaped, and it is not trimmed; for
            // example "on hold" is sent as &state=on%20hold.
            query.Append("&state=").Append(Uri.EscapeDataString(state));
        }

        return client.GetAsync<IReadOnlyList<SalesOrderSummary>>(query.ToString(), cancellationToken);
    }

    public Task<CellResult<SalesOrderDetail>> GetOrderAsync(Guid orderId, CancellationToken cancellationToken = default) =>
        client.GetAsync<SalesOrderDetail>($"{Root}/orders/{orderId:D}", cancellationToken);

    public Task<CellResult<IReadOnlyList<SalesInvoiceSummary>>> ListInvoicesAsync(
        Guid legalEntityId, Guid? customerId = null, bool outstandingOnly = false, CancellationToken cancellationToken = default)
    {
        StringBuilder query = Query("invoices", legalEntityId, customerId);
        // When the flag is false, no outstanding parameter is sent at all, rather than
        // outstanding=false.
        if (outstandingOnly)
        {
            query.Append("&outstanding=true");
        }

        return client.GetAsync<IReadOnlyList<SalesInvoiceSummary>>(query.ToString(), cancellationToken);
    }

    public Task<CellResult<SalesInvoiceDetail>> GetInvoiceAsync(Guid invoiceId, CancellationToken cancellationToken = default) =>
        client.GetAsync<SalesInvoiceDetail>($"{Root}/invoices/{invoiceId:D}", cancellationToken);

    /// <summary>
    /// Receipts and returns take the same two filters as orders and invoices, so they reuse Query
    /// with nothing appended.
    /// </summary>
    public Task<CellResult<IReadOnlyList<CustomerReceipt>>> ListReceiptsAsync(
        Guid legalEntityId, Guid? customerId = null, CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<CustomerReceipt>>(Query("receipts", legalEntityId, customerId).ToString(), cancellationToken);

    public Task<CellResult<IReadOnlyList<SalesReturn>>> ListReturnsAsync(
        Guid legalEntityId, Guid? customerId = null, CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<SalesReturn>>(Query("returns", legalEntityId, customerId).ToString(), cancellationToken);

    /// <summary>
    /// The customers, settings and reference endpoints filter only by legal entity, so their paths
    /// are built inline instead of through Query.
    /// </summary>
    public Task<CellResult<IReadOnlyList<CustomerAccount>>> ListCustomersAsync(Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<CustomerAccount>>($"{Root}/customers?legalEntityId={legalEntityId:D}", cancellationToken);

    public Task<CellResult<SalesSettings>> GetSettingsAsync(Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<SalesSettings>($"{Root}/settings?legalEntityId={legalEntityId:D}", cancellationToken);

    public Task<CellResult<SalesAccountingReferences>> GetAccountingReferencesAsync(
        Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<SalesAccountingReferences>($"{Root}/accounting-references?legalEntityId={legalEntityId:D}", cancellationToken);

    public Task<CellResult<PrintSettings>> GetPrintSettingsAsync(Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<PrintSettings>($"{Root}/print-settings?legalEntityId={legalEntityId:D}", cancellationToken);

    /// <summary>
    /// Sends a blank where the operator has none — the same convention as recording a
    /// customer without one, and the only way the cell can clear a value.
    /// </summary>
    public Task<CellResult<PrintSettings>> SetPrintSettingsAsync(PrintSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Every text field passes through Blank, so the cell gets either trimmed text or null. The
        // IFSC is also upper-cased after trimming and stays null when blank, while the ids are
        // sent as they are.
        string json = JsonSerializer.Serialize(new
        {
            legalEntityId = settings.LegalEntityId,
            phone = Blank(settings.Phone),
            email = Blank(settings.Email),
            bankAccountName = Blank(settings.BankAccountName),
            bankName = Blank(settings.BankName),
            bankAccountNumber = Blank(settings.BankAccountNumber),
            bankIfsc = Blank(settings.BankIfsc)?.ToUpperInvariant(),
            bankBranch = Blank(settings.BankBranch),
            upiId = Blank(settings.UpiId),
            invoiceTerms = Blank(settings.InvoiceTerms),
            purchaseTerms = Blank(settings.PurchaseTerms),
            logoFileId = settings.LogoFileId,
        }, CellClient.Json);

        return client.SendAsync<PrintSettings>(HttpMethod.Put, $"{Root}/print-settings", json, cancellationToken);
    }

    public Task<CellResult<SalesOrderCreated>> CreateOrderAsync(NewSalesOrder order, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(order);

        // Both dates go through Day, so a missing ExpectedOn is sent as null rather than a default
        // date. Lines keep the order in which order.Lines yields them.
        string json = JsonSerializer.Serialize(new
        {
            legalEntityId = order.LegalEntityId,
            customerId = order.CustomerId,
            orderDate = Day(order.OrderedOn),
            requestedShipDate = Day(order.ExpectedOn),
            confirmed = order.Confirmed,
            notes = Blank(order.Notes),
            lines = order.Lines.Select(line => new
            {
                itemId = line.ItemId,
                quantity = line.Quantity,
                uqcCode = Blank(line.UqcCode),
                rateMinor = line.RateMinor,
                taxRateBp = line.TaxRateBp,
            }),
        }, CellClient.Json);

        // The caller's OrderId is the idempotency key, so resending the same NewSalesOrder repeats
        // the key, while a new order id gives a new one.
        return client.SendAsync<SalesOrderCreated>(HttpMethod.Post, $"{Root}/orders", json, cancellationToken, idempotencyKey: order.OrderId);
    }

    /// <summary>
    /// Each call draws a fresh time-ordered version 7 Guid as its key, so two separate calls for
    /// the same order never share a key; the empty JSON object is the whole body.
    /// </summary>
    public Task<CellResult<SalesOrderStateChanged>> ConfirmOrderAsync(Guid orderId, CancellationToken cancellationToken = default) =>
        client.SendAsync<SalesOrderStateChanged>(
            HttpMethod.Post, $"{Root}/orders/{orderId:D}/confirm", "{}", cancellationToken, idempotencyKey: Guid.CreateVersion7());

    /// <summary>
    /// The body comes from Reason, so a blank reason is sent as null.
    /// </summary>
    public Task<CellResult<SalesOrderStateChanged>> CancelOrderAsync(Guid orderId, string reason, CancellationToken cancellationToken = default) =>
        client.SendAsync<SalesOrderStateChanged>(
            HttpMethod.Post, $"{Root}/orders/{orderId:D}/cancel", Reason(reason), cancellationToken, idempotencyKey: Guid.CreateVersion7());

    public Task<CellResult<SalesOrderStateChanged>> CloseOrderAsync(Guid orderId, string reason, CancellationToken cancellationToken = default) =>
        client.SendAsync<SalesOrderStateChanged>(
            HttpMethod.Post, $"{Root}/orders/{orderId:D}/close", Reason(reason), cancellationToken, idempotencyKey: Guid.CreateVersion7());

    public Task<CellResult<InvoicePreview>> PreviewInvoiceAsync(NewSalesInvoice invoice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // Preview sends the same body as RecordInvoiceAsync but without an idempotency key.
        return client.SendAsync<InvoicePreview>(HttpMethod.Post, $"{Root}/invoices/preview", InvoiceBody(invoice), cancellationToken);
    }

    public Task<CellResult<SalesInvoiceRecorded>> RecordInvoiceAsync(NewSalesInvoice invoice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // InvoiceId keys the request, so a retry with the same NewSalesInvoice carries the same
        // key.
        return client.SendAsync<SalesInvoiceRecorded>(
            HttpMethod.Post, $"{Root}/invoices", InvoiceBody(invoice), cancellationToken, idempotencyKey: invoice.InvoiceId);
    }

    public Task<CellResult<CustomerReceiptRecorded>> RecordReceiptAsync(NewCustomerReceipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);

        // Some body names differ from the record's: ReceivedOn becomes receiptDate, Reference
        // becomes instrumentNumber and Notes becomes narration. Each allocation sends only its
        // invoice id and its amount in minor units.
        string json = JsonSerializer.Serialize(new
        {
            legalEntityId = receipt.LegalEntityId,
            customerId = receipt.CustomerId,
            receiptDate = Day(receipt.ReceivedOn),
            intoAccountId = receipt.IntoAccountId,
            amountMinor = receipt.AmountMinor,
            mode = receipt.Mode,
            instrumentNumber = Blank(receipt.Reference),
            narration = Blank(receipt.Notes),
            allocations = receipt.Allocations.Select(
                allocation => new { invoiceId = allocation.InvoiceId, amountMinor = allocation.AmountMinor }),
        }, CellClient.Json);

        // ReceiptId serves as the idempotency key.
        return client.SendAsync<CustomerReceiptRecorded>(
            HttpMethod.Post, $"{Root}/receipts", json, cancellationToken, idempotencyKey: receipt.ReceiptId);
    }

    public Task<CellResult<SalesReturnRecorded>> ReturnGoodsAsync(NewSalesReturn salesReturn, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(salesReturn);

        // The reason is trimmed but not passed through Blank, so it must not be null, and a
        // whitespace-only reason goes out as an empty string. Status is sent under the name
        // disposition, and an empty serial list goes out as null, just like a missing one.
        string json = JsonSerializer.Serialize(new
        {
            invoiceId = salesReturn.InvoiceId,
            returnDate = Day(salesReturn.ReturnedOn),
            reason = salesReturn.Reason.Trim(),
            lines = salesReturn.Lines.Select(line => new
            {
                lineNo = line.LineNo,
                quantity = line.Quantity,
                disposition = Blank(line.Status),
                serials = line.Serials is { Count: > 0 } serials ? serials : null,
            }),
        }, CellClient.Json);

        // ReturnId keys the request, in the same way as orders, invoices and receipts.
        return client.SendAsync<SalesReturnRecorded>(
            HttpMethod.Post, $"{Root}/returns", json, cancellationToken, idempotencyKey: salesReturn.ReturnId);
    }

    public Task<CellResult<SalesSettings>> SetSettingsAsync(SalesPostingSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The three series prefixes are trimmed directly, so each must be non-null, and an
        // all-space prefix is sent as an empty string rather than null. Account ids, credit days
        // and both flags are sent unchanged.
        string json = JsonSerializer.Serialize(new
        {
            legalEntityId = settings.LegalEntityId,
            salesAccountId = settings.SalesAccountId,
            outputCgstAccountId = settings.OutputCgstAccountId,
            outputSgstAccountId = settings.OutputSgstAccountId,
            outputIgstAccountId = settings.OutputIgstAccountId,
            receivablesAccountId = settings.ReceivablesAccountId,
            receiptAccountId = settings.ReceiptAccountId,
            creditDays = settings.CreditDays,
            invoiceSeriesPrefix = settings.InvoiceSeriesPrefix.Trim(),
            receiptSeriesPrefix = settings.ReceiptSeriesPrefix.Trim(),
            creditNoteSeriesPrefix = settings.CreditNoteSeriesPrefix.Trim(),
            roundToRupee = settings.RoundToRupee,
            eInvoicing = settings.EInvoicing,
        }, CellClient.Json);

        return client.SendAsync<SalesSettings>(HttpMethod.Put, $"{Root}/settings", json, cancellationToken);
    }

    /// <summary>
    /// Lines with an ItemId become item lines that carry the order-line number, lot and serials.
    /// Lines without one become free-text lines that carry a description and HSN/SAC code instead.
    /// The cast to object lets the conditional hold the two different anonymous types.
    /// </summary>
    private static string InvoiceBody(NewSalesInvoice invoice) => JsonSerializer.Serialize(new
    {
        legalEntityId = invoice.LegalEntityId,
        customerId = invoice.CustomerId,
        orderId = invoice.OrderId,
        warehouseId = invoice.WarehouseId,
        invoiceDate = Day(invoice.InvoiceDate),
        notes = Blank(invoice.Notes),
        lines = invoice.Lines.Select(line => line.ItemId is { } itemId
            ? (object)new
            {
                // Free-text lines never send orderLineNo, lot or serials, even when those are set
                // on the line; here an empty serial list is sent as null.
                orderLineNo = line.OrderLineNo,
                itemId,
                quantity = line.Quantity,
                uqcCode = Blank(line.UqcCode),
                rateMinor = line.RateMinor,
                taxRateBp = line.TaxRateBp,
                zeroRateReason = Blank(line.ZeroRateReason),
                lotCode = Blank(line.LotCode),
                serials = line.Serials is { Count: > 0 } serials ? serials : null,
            }
            : new
            {
                quantity = line.Quantity,
                uqcCode = Blank(line.UqcCode),
                rateMinor = line.RateMinor,
                taxRateBp = line.TaxRateBp,
                zeroRateReason = Blank(line.ZeroRateReason),
                description = Blank(line.Description),
                hsnSacCode = Blank(line.HsnSacCode),
            }),
    }, CellClient.Json);

    /// <summary>
    /// Returns the builder rather than a string so callers can append more filters; Query("orders",
    /// e, null) gives api/v1/sales/orders?legalEntityId= followed by e in "D" format and no
    /// customer parameter.
    /// </summary>
    private static StringBuilder Query(string collection, Guid legalEntityId, Guid? customerId)
    {
        var query = new StringBuilder($"{Root}/{collection}?legalEntityId={legalEntityId:D}");
        // The customer filter is added only when a customer id is given.
        if (customerId is { } customer)
        {
            query.Append($"&customerId={customer:D}");
        }

        return query;
    }

    /// <summary>
    /// Wraps the reason as a one-field JSON object, so a null or whitespace reason is serialized as
    /// null.
    /// </summary>
    private static string Reason(string reason) =>
        JsonSerializer.Serialize(new { reason = Blank(reason) }, CellClient.Json);

    /// <summary>
    /// Null stays null; the invariant culture keeps the output Gregorian and zero-padded, so month
    /// 3, day 5 always ends in -03-05, whatever the PC's locale.
    /// </summary>
    private static string? Day(DateOnly? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or whitespace-only input gives null, and anything else loses its surrounding
    /// whitespace, so "  x " becomes "x".
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
