/*
 * Drives HttpSalesReader against a CellStub and checks each Sales job's request, often as exact
 * JSON, along with its Idempotency-Key and the reply as read back. Creating an invoice, order,
 * receipt or return sends the document's own id as the key. Previews and the settings PUT send
 * none, and refusals are turned into words by SalesWords.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Sales;

/// <summary>Each job of the Sales screen that reaches the cell, through <see cref="HttpSalesReader"/> as the program builds it.</summary>
public sealed class HttpSalesReaderTests
{
    private static readonly Guid Entity = Guid.Parse("0196a1b2-0000-7000-8000-0000000e0001");
    private static readonly Guid Customer = Guid.Parse("0196a1b2-0000-7000-8000-0000000c0001");
    private static readonly Guid Item = Guid.Parse("0196a1b2-0000-7000-8000-0000000a0001");
    private static readonly Guid Key = Guid.Parse("0196a1b2-0000-7000-8000-0000000b0001");
    private static readonly Guid Account = Guid.Parse("0196a1b2-0000-7000-8000-0000000d0001");

    /// <summary>
    /// Built like the program's reader, from the stub's client, the stub tenant and a fixed token.
    /// </summary>
    private static HttpSalesReader Reader(CellStub cell) => new(cell.Http(), CellStub.Tenant, _ => Task.FromResult("token"));

    /// <summary>
    /// Parses the last request's body so single fields and nulls can be read.
    /// </summary>
    private static JsonNode Body(CellStub cell) => JsonNode.Parse(cell.Requests[^1].Body!)!;

    private static string? IdempotencyKey(CellStub cell) =>
        cell.Requests[^1].Request.Headers.TryGetValues("Idempotency-Key", out var values) ? values.Single() : null;

    /// <summary>
    /// Two lines: a stock item with a padded lot and empty serials, and a free-text discount line
    /// with a negative rate, no item and its own HSN/SAC code. The notes are blank.
    /// </summary>
    private static NewSalesInvoice Invoice() => new(Key, Entity, Customer, null, Account, new DateOnly(2026, 9, 4), " ",
    [
        new(null, Item, 2m, "NOS", 150000m, 1800, null!, " L-7 ", []),
        new(null, null, 1m, null!, -25000m, 1800, null!, null!, null!, "Freight discount", "9965"),
    ]);

    [Fact]
    public async Task ListsTheBooksWithTheirFilters()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            [{"invoiceId":"{{Key}}","number":"INV/26-27/7","legalEntityId":"{{Entity}}","customerId":"{{Customer}}",
              "customerCode":"C-1","customerName":"Asha Traders","invoiceDate":"2026-09-04","dueOn":"2026-10-04",
              "taxableMinor":300000,"taxMinor":54000,"totalMinor":354000,"settledMinor":100000,"outstandingMinor":254000}]
            """);
        var reader = Reader(cell);

        var invoices = await reader.ListInvoicesAsync(Entity, Customer, outstandingOnly: true);
        // A null customer is left out of the query, and the state's space is escaped as %20.
        await reader.ListOrdersAsync(Entity, null, "partly invoiced");

        // outstandingOnly becomes outstanding=true after the entity and customer ids.
        Assert.Equal($"/api/v1/sales/invoices?legalEntityId={Entity}&customerId={Customer}&outstanding=true", cell.Requests[0].Path);
        Assert.Equal($"/api/v1/sales/orders?legalEntityId={Entity}&state=partly%20invoiced", cell.Requests[1].Path);
        var invoice = Assert.Single(invoices.Value!);
        // The outstanding amount and due date are read back from the row.
        Assert.Equal(("INV/26-27/7", 254000L, new DateOnly(2026, 10, 4)), (invoice.Number, invoice.OutstandingMinor, invoice.DueOn));
    }

    [Fact]
    public async Task PreviewsTheInvoiceWithTheSameBodyAndNoKey()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, """
            {"taxSplit":"intra","placeOfSupply":"29","siteStateCode":"29","sellerGstin":"29AABCT1332L1ZT",
             "seriesPrefix":"INV/26-27/","invoiceDate":"2026-09-04","dueOn":"2026-10-04","taxableMinor":275000,
             "cgstMinor":24750,"sgstMinor":24750,"igstMinor":0,"roundOffMinor":-50,"totalMinor":324450,
             "outstandingMinor":800000,"overdueMinor":0,"onAccountMinor":0,"creditLimitMinor":1000000,
             "exposureAfterMinor":1124450,"lines":[]}
            """);

        var preview = (await Reader(cell).PreviewInvoiceAsync(Invoice())).Value!;

        Assert.Equal((HttpMethod.Post, "/api/v1/sales/invoices/preview"), (cell.Requests[0].Method, cell.Requests[0].Path));
        // The preview sends no key.
        Assert.Null(IdempotencyKey(cell));
        var body = Body(cell);
        Assert.Equal("2026-09-04", (string?)body["invoiceDate"]);
        // Blank notes arrive as JSON null.
        Assert.Null(body["notes"]);
        // An item line carries order line, item, lot and serial fields; the lot is trimmed and the
        // empty serial list is sent as null.
        Assert.Equal("""{"orderLineNo":null,"itemId":"0196a1b2-0000-7000-8000-0000000a0001","quantity":2,"uqcCode":"NOS","rateMinor":150000,"taxRateBp":1800,"zeroRateReason":null,"lotCode":"L-7","serials":null}""",
            body["lines"]![0]!.ToJsonString());
        // A free-text line drops the item-only fields and adds a description and an HSN/SAC code.
        Assert.Equal("""{"quantity":1,"uqcCode":null,"rateMinor":-25000,"taxRateBp":1800,"zeroRateReason":null,"description":"Freight discount","hsnSacCode":"9965"}""",
            body["lines"]![1]!.ToJsonString());
        // TaxMinor is 24750 + 24750 = 49500, and OverLimitMinor is the exposure after, 1124450,
        // minus the 1000000 limit, giving 124450.
        Assert.Equal((49500L, 124450L), (preview.TaxMinor, preview.OverLimitMinor));
    }

    [Fact]
    public async Task RecordsTheInvoiceUnderItsOwnId()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"invoiceId":"{{Key}}","number":"INV/26-27/8","voucherId":"{{Account}}"}""");

        var recorded = await Reader(cell).RecordInvoiceAsync(Invoice());

        Assert.Equal((HttpMethod.Post, "/api/v1/sales/invoices"), (cell.Requests[0].Method, cell.Requests[0].Path));
        // Recording sends the invoice's own id as the key.
        Assert.Equal(Key.ToString("D"), IdempotencyKey(cell));
        Assert.Equal("INV/26-27/8", recorded.Value!.Number);
    }

    [Fact]
    public async Task RecordsAQuotationUnderTheOrdersId()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"orderId":"{{Key}}","number":"SO/26-27/0003"}""");

        // No order date is given and confirmed is false; 500 is a 5% tax rate in basis points.
        await Reader(cell).CreateOrderAsync(new NewSalesOrder(Key, Entity, Customer, null, new DateOnly(2026, 9, 19), false, null,
            [new SalesOrderLineInput(Item, 5m, null!, 12550m, 500)]));

        Assert.Equal((HttpMethod.Post, "/api/v1/sales/orders",
            $$"""{"legalEntityId":"{{Entity}}","customerId":"{{Customer}}","orderDate":null,"requestedShipDate":"2026-09-19","confirmed":false,"notes":null,"lines":[{"itemId":"{{Item}}","quantity":5,"uqcCode":null,"rateMinor":12550,"taxRateBp":500}]}"""),
            cell.Single());
        Assert.Equal(Key.ToString("D"), IdempotencyKey(cell));
    }

    [Fact]
    public async Task RecordsAPaymentReceivedAgainstItsInvoices()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"receiptId":"{{Key}}","voucherId":"{{Account}}","fiscalNumber":12}""");

        var recorded = await Reader(cell).RecordReceiptAsync(new NewCustomerReceipt(Key, Entity, Customer, new DateOnly(2026, 9, 4),
            Account, 300000, "upi", " UTR123 ", "  ", [new ReceiptAllocation(Item, 254000)]));

        // The padded instrument number is trimmed, and the blank narration becomes null.
        Assert.Equal((HttpMethod.Post, "/api/v1/sales/receipts",
            $$"""{"legalEntityId":"{{Entity}}","customerId":"{{Customer}}","receiptDate":"2026-09-04","intoAccountId":"{{Account}}","amountMinor":300000,"mode":"upi","instrumentNumber":"UTR123","narration":null,"allocations":[{"invoiceId":"{{Item}}","amountMinor":254000}]}"""),
            cell.Single());
        Assert.Equal(Key.ToString("D"), IdempotencyKey(cell));
        Assert.Equal(12, recorded.Value!.FiscalNumber);
    }

    [Fact]
    public async Task TakesGoodsBackOnTheirInvoice()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"returnId":"{{Key}}","number":"SR/26-27/1","noteDraftId":null}""");

        // On return lines, a named disposition is kept, a blank one becomes null, and an empty
        // serial list becomes null.
        var recorded = await Reader(cell).ReturnGoodsAsync(new NewSalesReturn(Key, Item, new DateOnly(2026, 9, 6), " Damaged in transit ",
            [new SalesReturnLineInput(2, 1m, "quarantined", []), new SalesReturnLineInput(3, 2m, " ", ["SN-1", "SN-2"])]));

        Assert.Equal((HttpMethod.Post, "/api/v1/sales/returns",
            $$"""{"invoiceId":"{{Item}}","returnDate":"2026-09-06","reason":"Damaged in transit","lines":[{"lineNo":2,"quantity":1,"disposition":"quarantined","serials":null},{"lineNo":3,"quantity":2,"disposition":null,"serials":["SN-1","SN-2"]}]}"""),
            cell.Single());
        Assert.Equal(Key.ToString("D"), IdempotencyKey(cell));
        Assert.Null(recorded.Value!.NoteDraftId);
    }

    /// <summary>
    /// Confirm posts an empty object, while close and cancel post a reason, sending a blank one as
    /// null.
    /// </summary>
    [Theory]
    [InlineData("confirm", null, "{}")]
    [InlineData("close", "Customer took the rest elsewhere", """{"reason":"Customer took the rest elsewhere"}""")]
    [InlineData("cancel", "  ", """{"reason":null}""")]
    public async Task ChangesAnOrdersStateWithItsReason(string change, string? reason, string body)
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, """{"state":"closed"}""");
        var reader = Reader(cell);

        var changed = await (change switch
        {
            "confirm" => reader.ConfirmOrderAsync(Key),
            "close" => reader.CloseOrderAsync(Key, reason),
            _ => reader.CancelOrderAsync(Key, reason),
        });

        Assert.Equal((HttpMethod.Post, $"/api/v1/sales/orders/{Key}/{change}", body), cell.Single());
        // Each order state change carries a key; its value is not pinned.
        Assert.NotNull(IdempotencyKey(cell));
        Assert.Equal("closed", changed.Value!.State);
    }

    [Fact]
    public async Task SavesWhereSalesPostAndReadsBackTheEffectiveSettings()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"legalEntityId":"{{Entity}}","salesAccountId":"{{Account}}","creditDays":45,"invoiceSeriesPrefix":"INV/26-27/",
             "receiptSeriesPrefix":"RCT/26-27/","creditNoteSeriesPrefix":"CN/26-27/","roundToRupee":true,"eInvoicing":"does_not_apply"}
            """);

        // The padded invoice prefix and the null account argument check trimming and null ids in
        // the PUT body.
        var saved = await Reader(cell).SetSettingsAsync(new SalesPostingSettings(Entity, Account, Account, Account, Account, Account,
            null, 45, " INV/26-27/ ", "RCT/26-27/", "CN/26-27/", true, "does_not_apply"));

        var (method, path, _) = cell.Single();
        Assert.Equal((HttpMethod.Put, "/api/v1/sales/settings"), (method, path));
        var body = Body(cell);
        Assert.Equal(("INV/26-27/", 45, (string?)null), ((string?)body["invoiceSeriesPrefix"], (int)body["creditDays"]!, (string?)body["receiptAccountId"]));
        // Saving settings sends no key.
        Assert.Null(IdempotencyKey(cell));
        // The result is read from the settings in the reply.
        Assert.Equal((45, true), (saved.Value!.CreditDays, saved.Value.RoundToRupee));
    }

    /// <summary>
    /// Known codes map to words a person can act on. json_malformed shares the unreadable-request
    /// text, and an unknown code reads as Refused: followed by the code.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.UnprocessableEntity, "sales_credit_limit_exceeded",
        "This invoice would take the customer past their credit limit. Collect a payment first, or raise the limit in Master data.")]
    [InlineData(HttpStatusCode.BadRequest, "sales_tax_rate_invalid",
        "Choose a GST rate from the list for every line, and say why a line carries no GST.")]
    [InlineData(HttpStatusCode.BadRequest, "json_malformed",
        "The cell could not read this request, so nothing was recorded. Refresh and try again; if it happens again, tell support.")]
    [InlineData(HttpStatusCode.Conflict, "sales_something_new", "Refused: sales_something_new.")]
    public async Task ARefusalReadsInWordsAPersonCanActOn(HttpStatusCode status, string code, string words)
    {
        // Every request is refused with the given status and code.
        var cell = new CellStub(_ => CellStub.Problem(status, code));

        var refused = await Reader(cell).RecordInvoiceAsync(Invoice());

        // A refusal comes back with Ok false and a Failure to describe.
        Assert.False(refused.Ok);
        Assert.Equal(words, SalesWords.Describe(refused.Failure!));
    }
}
