/*
 * Drives HttpPurchaseReader against a CellStub that records each request and answers with canned
 * JSON or a problem reply. Each test checks the method, path, query and serialised body sent,
 * whether an Idempotency-Key header went with it, and how the reply reads back into domain
 * records. Creating calls send the new document's own id as that key, while previews and the
 * settings PUT send none. Padded text is expected trimmed, and blank text is expected as null.
 */
using System.Net;
using System.Net.Http;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Purchases;

/// <summary>The buying desk's jobs as they reach the cell, through the reader the program builds.</summary>
public sealed class HttpPurchaseReaderTests
{
    private static readonly Guid Entity = Guid.Parse("11111111-2222-3333-4444-555555555555");
    private static readonly Guid Supplier = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");
    private static readonly Guid Document = Guid.Parse("dddddddd-0000-0000-0000-000000000009");

    /// <summary>
    /// Every reader gets the stub's client and tenant and a token source that always returns the
    /// same fixed string.
    /// </summary>
    private static HttpPurchaseReader Reader(CellStub cell) => new(cell.Http(), CellStub.Tenant, _ => Task.FromResult("token"));

    /// <summary>
    /// Reads the key from the most recent request only; null means the header was absent.
    /// </summary>
    private static string? Key(CellStub cell) =>
        cell.Requests[^1].Request.Headers.TryGetValues("Idempotency-Key", out var keys) ? keys.Single() : null;

    [Fact]
    public async Task ListsTheReceiptsStillToBillOfOneSupplier()
    {
        // One receipt row in the JSON shape the reader parses, with amounts in integer minor
        // units.
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            [{"receiptId":"{{Document}}","number":"GRN-7","legalEntityId":"{{Entity}}","supplierId":"{{Supplier}}",
              "supplierCode":"S1","supplierName":"Volta Cells","orderId":null,"orderNumber":null,
              "warehouseId":"{{Guid.Empty}}","warehouseCode":"MAIN","challanNumber":"DC-41","challanDate":"2026-05-02",
              "receivedOn":"2026-05-03","chargesMinor":0,"state":"posted","lineCount":2,"valueMinor":125000,
              "billed":false,"returned":false,"createdAt":"2026-05-03T10:00:00Z"}]
            """);

        var result = await Reader(cell).ListReceiptsAsync(Entity, Supplier, unbilledOnly: true);

        // unbilledOnly becomes unbilled=true after the entity and supplier ids, and the GET
        // carries no body.
        Assert.Equal((HttpMethod.Get, $"/api/v1/purchase/receipts?legalEntityId={Entity}&supplierId={Supplier}&unbilled=true", (string?)null), cell.Single());
        var receipt = Assert.Single(result.Value!);
        // The challan date string becomes a DateOnly and valueMinor becomes a long.
        Assert.Equal(("GRN-7", new DateOnly(2026, 5, 2), 125000L, false), (receipt.Number, receipt.ChallanDate, receipt.ValueMinor, receipt.Billed));
    }

    [Fact]
    public async Task OpensABillWithThePaymentsSetAgainstIt()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"billId":"{{Document}}","number":"PB-3","supplierInvoiceNumber":"VC/881","supplierInvoiceDate":"2026-05-04",
             "billDate":"2026-05-05","dueOn":"2026-06-04","taxSplit":"intra","taxableMinor":100000,"cgstMinor":9000,
             "sgstMinor":9000,"igstMinor":0,"roundOffMinor":0,"totalMinor":118000,"paidMinor":50000,"outstandingMinor":68000,
             "state":"posted","lines":[],
             "settlements":[{"paymentId":"{{Guid.Empty}}","paidOn":"2026-05-20","amountMinor":50000,"reference":"UTR 1"}]}
            """);

        var bill = (await Reader(cell).GetBillAsync(Document)).Value!;

        Assert.Equal($"/api/v1/purchase/bills/{Document}", cell.Single().Path);
        Assert.Equal((118000L, 50000L, 68000L), (bill.TotalMinor, bill.PaidMinor, bill.OutstandingMinor));
        // The single settlement row lands in bill.Settlements with its amount.
        Assert.Equal(50000L, Assert.Single(bill.Settlements).AmountMinor);
    }

    [Fact]
    public async Task PlacesAnOrderUnderItsOwnIdAndReadsBackItsNumber()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"orderId":"{{Document}}","number":"PO/26-27/0004"}""");
        // Space-only notes and a padded supplier reference test the text rules. On the line, 4550
        // is a minor-unit rate, while 1000 and 1800 are basis points: a 10% discount and 18% tax.
        var order = new NewPurchaseOrder(Guid.NewGuid(), Entity, Supplier, null, new DateOnly(2026, 6, 1), "  ",
            [new OrderLineInput(Guid.Empty, 10m, null!, 4550m, 1000, 1800)], Guid.Empty, " Q-12 ");

        var result = await Reader(cell).CreateOrderAsync(order);

        var (method, path, body) = cell.Single();
        Assert.Equal((HttpMethod.Post, "/api/v1/purchase/orders"), (method, path));
        // The expected date is sent in yyyy-MM-dd form.
        Assert.Contains("\"expectedOn\":\"2026-06-01\"", body);
        Assert.Contains("\"notes\":null", body);
        Assert.Contains("\"supplierReference\":\"Q-12\"", body);
        Assert.Contains("\"rateMinor\":4550,\"discountBp\":1000,\"taxRateBp\":1800", body);
        // The Idempotency-Key is the order's own id in the hyphenated D format.
        Assert.Equal(order.OrderId.ToString("D"), Key(cell));
        // The reply's id and number become a PurchaseDocumentCreated, which is compared by value.
        Assert.Equal(new PurchaseDocumentCreated(Document, "PO/26-27/0004"), result.Value);
    }

    [Fact]
    public async Task ReceivesGoodsWithGeneratedSerialsUnderTheReceiptsId()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"receiptId":"{{Document}}","number":"GRN-8"}""");
        var alias = Guid.NewGuid();
        // A padded challan number, a null received date, and a line with an empty serial list plus
        // a model alias set up the body checks below.
        var receipt = new NewGoodsReceipt(Guid.NewGuid(), Entity, Supplier, null, Guid.Empty, " DC-41 ",
            new DateOnly(2026, 5, 2), null, 20000, "", [new ReceiptLineInput(null, Guid.Empty, 4m, null, 9900m, "L-1", [], alias)],
            VehicleNumber: "MH12AB1234");

        var result = await Reader(cell).ReceiveGoodsAsync(receipt);

        var body = cell.Single().Body;
        Assert.Contains("\"challanNumber\":\"DC-41\"", body);
        Assert.Contains("\"receivedOn\":null", body);
        // The empty serial list is sent as null next to the alias id, the case the test name calls
        // generated serials.
        Assert.Contains($"\"serials\":null,\"serialModelAliasId\":\"{alias}\"", body);
        Assert.Contains("\"vehicleNumber\":\"MH12AB1234\"", body);
        Assert.Equal(receipt.ReceiptId.ToString("D"), Key(cell));
        Assert.Equal("GRN-8", result.Value!.Number);
    }

    [Fact]
    public async Task PreviewsABillWithoutAKeyThenRecordsItUnderItsOwnId()
    {
        // One stub serves both calls and tells them apart by whether the path ends in /preview.
        var cell = new CellStub(request => request.RequestUri!.AbsolutePath.EndsWith("/preview", StringComparison.Ordinal)
            ? CellStub.Reply(HttpStatusCode.OK, """{"taxableMinor":100000,"cgstMinor":9000,"sgstMinor":9000,"igstMinor":0,"roundOffMinor":-40,"totalMinor":117960,"lines":[]}""")
            : CellStub.Reply(HttpStatusCode.Created, $$"""{"billId":"{{Document}}","number":"PB-4","voucherId":"{{Guid.Empty}}"}"""));
        var reader = Reader(cell);
        BillLineInput[] lines = [new(Document, 1, null, 1800)];

        var preview = (await reader.PreviewBillAsync(new BillPreviewRequest(Entity, Supplier, "intra", null, lines))).Value!;
        // This is asked straight after the preview, so the missing key belongs to the preview
        // request.
        Assert.Null(Key(cell));
        // billDate is left null, and the total 117960 matches the preview's rounded total.
        var bill = new NewSupplierBill(Guid.NewGuid(), Entity, Supplier, " VC/881 ", new DateOnly(2026, 5, 4), null, null, "intra", 117960, null, lines);
        var recorded = await reader.RecordBillAsync(bill);

        // TaxMinor adds the three tax heads, 9000 + 9000 + 0 = 18000, and the negative round-off
        // stays negative.
        Assert.Equal((18000L, -40L, 117960L), (preview.TaxMinor, preview.RoundOffMinor, preview.TotalMinor));
        Assert.Equal("/api/v1/purchase/bills", cell.Requests[1].Path);
        Assert.Contains("\"supplierInvoiceNumber\":\"VC/881\",\"supplierInvoiceDate\":\"2026-05-04\",\"billDate\":null", cell.Requests[1].Body);
        // A null line rate still appears as rateMinor:null instead of being left out.
        Assert.Contains($"\"lines\":[{{\"receiptId\":\"{Document}\",\"lineNo\":1,\"rateMinor\":null,\"taxRateBp\":1800}}]", cell.Requests[1].Body);
        // The last request is now the recording one, whose key is the bill's id.
        Assert.Equal(bill.BillId.ToString("D"), Key(cell));
        Assert.Equal("PB-4", recorded.Value!.Number);
    }

    [Fact]
    public async Task PaysASupplierWithTheAmountSetAgainstEachBill()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"paymentId":"{{Document}}","voucherId":"{{Guid.Empty}}","fiscalNumber":12}""");
        // 80000 is paid, with 68000 of it set against one bill; the source account is null and the
        // reference is padded.
        var payment = new NewSupplierPayment(Guid.NewGuid(), Entity, Supplier, new DateOnly(2026, 5, 20), null, 80000, " UTR 1 ", null,
            [new PaymentAllocation(Document, 68000)]);

        var result = await Reader(cell).RecordPaymentAsync(payment);

        var (method, path, body) = cell.Single();
        Assert.Equal((HttpMethod.Post, "/api/v1/purchase/payments"), (method, path));
        Assert.Contains("\"fromAccountId\":null,\"amountMinor\":80000,\"reference\":\"UTR 1\"", body);
        Assert.Contains($"\"allocations\":[{{\"billId\":\"{Document}\",\"amountMinor\":68000}}]", body);
        Assert.Equal(payment.PaymentId.ToString("D"), Key(cell));
        Assert.Equal(12L, result.Value!.FiscalNumber);
    }

    [Fact]
    public async Task SendsGoodsBackAgainstTheirReceipt()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"returnId":"{{Document}}","number":"PR-2","noteDraftId":null}""");
        // A padded reason, a fractional quantity and a whitespace-only status test trimming and
        // blank-to-null on return lines.
        var goodsBack = new NewPurchaseReturn(Guid.NewGuid(), Document, new DateOnly(2026, 5, 9), " Damaged ",
            [new ReturnLineInput(2, 1.5m, " ", ["SN-1"])]);

        var result = await Reader(cell).ReturnGoodsAsync(goodsBack);

        var (_, path, body) = cell.Single();
        Assert.Equal("/api/v1/purchase/returns", path);
        Assert.Contains("\"reason\":\"Damaged\"", body);
        // The blank status goes as null, while the serial list is kept.
        Assert.Contains("\"lineNo\":2,\"quantity\":1.5,\"status\":null,\"serials\":[\"SN-1\"]", body);
        Assert.Equal(goodsBack.ReturnId.ToString("D"), Key(cell));
        Assert.Null(result.Value!.NoteDraftId);
    }

    /// <summary>
    /// The first word of each action is the path verb, so "reverse bill" posts to
    /// bills/{id}/reverse.
    /// </summary>
    [Theory]
    [InlineData("close", "orders")]
    [InlineData("cancel", "orders")]
    [InlineData("reverse", "receipts")]
    [InlineData("reverse bill", "bills")]
    public async Task ClosesCancelsOrUndoesWithAnOptionalReason(string action, string collection)
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, """{"state":"done"}""");
        var reader = Reader(cell);

        // All four calls return the same task type, which lets one switch expression pick the
        // call.
        var result = await (action switch
        {
            "close" => reader.CloseOrderAsync(Document, "   "),
            "cancel" => reader.CancelOrderAsync(Document, null),
            "reverse" => reader.ReverseReceiptAsync(Document, null),
            _ => reader.ReverseBillAsync(Document, null),
        });

        // Whitespace-only and null reasons both arrive as {"reason":null}.
        Assert.Equal((HttpMethod.Post, $"/api/v1/purchase/{collection}/{Document}/{action.Split(' ')[0]}", """{"reason":null}"""), cell.Single());
        // These state changes send a key, but its value is not pinned here.
        Assert.NotNull(Key(cell));
        Assert.Equal("done", result.Value!.State);
    }

    [Fact]
    public async Task SavesWherePurchasesPostAndTakesBackWhatWasStored()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"legalEntityId":"{{Entity}}","purchasesAccountId":"{{Document}}","inputCgstAccountId":"{{Document}}",
             "inputSgstAccountId":"{{Document}}","inputIgstAccountId":"{{Document}}","payablesAccountId":"{{Document}}",
             "paymentAccountId":null,"dueDays":45,"updatedAt":null}
            """);

        // Due days go out as 30 while the stub replies 45, so the result must come from the reply.
        var result = await Reader(cell).SetSettingsAsync(new PurchasePostingAccounts(Entity, Document, Document, Document, Document, Document, null, 30));

        var (method, path, body) = cell.Single();
        Assert.Equal((HttpMethod.Put, "/api/v1/purchase/settings"), (method, path));
        Assert.Contains("\"paymentAccountId\":null,\"dueDays\":30", body);
        // The settings PUT carries no key.
        Assert.Null(Key(cell));
        Assert.Equal(45, result.Value!.DueDays);
    }

    [Fact]
    public async Task ARefusedBillTellsTheClerkWhereToSetTheAccounts()
    {
        // Every request gets a 422 problem reply carrying this code.
        var cell = new CellStub(_ => CellStub.Problem(HttpStatusCode.UnprocessableEntity, "purchase_accounts_unset"));

        var result = await Reader(cell).RecordBillAsync(new NewSupplierBill(Guid.NewGuid(), Entity, Supplier, "VC/9",
            new DateOnly(2026, 5, 4), null, null, "none", null, null, []));

        // PurchaseWords turns the code into guidance for the clerk; only the opening words are
        // pinned.
        Assert.StartsWith("Say where purchases post first", PurchaseWords.Describe(result.Failure!));
    }
}
