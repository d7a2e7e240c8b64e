/*
 * Drives each HttpArapReader call against a CellStub that returns one canned answer. It then
 * checks the single request sent (method, path with query, and body) and the fields read back.
 * Reads are GETs with query parameters in a fixed order. Settlements and write-offs are POSTs, and
 * their exact JSON body and Idempotency-Key header are checked. The last two tests pass failures
 * through ArapWords.Failure to check the sentence shown for a refusal and for a cell that cannot
 * be reached.
 */
using System.Net;
using System.Net.Http;
using Dalvodor.Windows.ClientGate.Domain.Arap;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Arap;

/// <summary>Each job of the receivables and payables screen as it reaches the cell through <see cref="HttpArapReader"/>.</summary>
public sealed class HttpArapReaderTests
{
    /// <summary>
    /// Fixed ids, so that each expected path and body can be written out in full from them.
    /// </summary>
    private static readonly Guid Entity = Guid.Parse("11111111-2222-4333-8444-555555555555");
    private static readonly Guid Party = Guid.Parse("66666666-7777-4888-9999-aaaaaaaaaaaa");
    private static readonly Guid Invoice = Guid.Parse("bbbbbbbb-cccc-4ddd-8eee-ffffffffffff");
    private static readonly Guid Receipt = Guid.Parse("01010101-0202-4303-8404-050505050505");
    private static readonly Guid Other = Guid.Parse("0a0a0a0a-0b0b-4c0c-8d0d-0e0e0e0e0e0e");
    private static readonly Guid Key = Guid.Parse("0b7e5c1a-3d2f-4e6a-9b8c-7d6e5f4a3b2c");
    private static readonly DateOnly AsAt = new(2026, 5, 5);

    /// <summary>
    /// Bucket amounts 100, 200, 0, 0 and 700. The ageing test compares them with an AgeingBuckets
    /// built by position, so the record's parameters must follow this field order.
    /// </summary>
    private const string Buckets = """{"notDueMinor":100,"days1To30Minor":200,"days31To60Minor":0,"days61To90Minor":0,"over90Minor":700}""";

    [Fact]
    public async Task ReadsTheSummaryTilesAsAtADay()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"legalEntityId":"{{Entity}}","asAt":"2026-05-05","receivableMinor":1250000,"receivableOverdueMinor":50000,
             "customersToChase":2,"payableMinor":900000,"payableOverdueMinor":0,"payableDueSoonMinor":30000,
             "customerAdvancesMinor":1000,"supplierAdvancesMinor":2000,"residuesMinor":3,"reconciled":false,"notAttributed":4}
            """);

        var summary = (await new HttpArapReader(cell.Client()).SummaryAsync(Entity, AsAt)).Value!;

        // A GET carries no body, so the expected body is a null string. The day appears in the
        // query as 2026-05-05.
        Assert.Equal((HttpMethod.Get, $"/api/v1/arap/summary?legalEntityId={Entity}&asAt=2026-05-05", (string?)null), cell.Single());
        Assert.Equal(1250000, summary.ReceivableMinor);
        Assert.Equal(30000, summary.PayableDueSoonMinor);
        Assert.False(summary.Reconciled);
        Assert.Equal(4, summary.NotAttributed);
    }

    [Fact]
    public async Task ReadsTheAgeingOfOneSideByParty()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            [{"partyId":"{{Party}}","partyCode":"C-001","partyName":"Shree Traders","buckets":{{Buckets}},"advancesMinor":-50,"netMinor":950},
             {"partyId":null,"partyCode":null,"partyName":null,"buckets":{{Buckets}},"advancesMinor":0,"netMinor":1000}]
            """);

        var ageing = (await new HttpArapReader(cell.Client()).AgeingAsync(Entity, "payable", AsAt)).Value!;

        // The side is passed before the date but goes after asAt in the query, so the query order
        // differs from the argument order.
        Assert.Equal($"/api/v1/arap/ageing?legalEntityId={Entity}&asAt=2026-05-05&side=payable", cell.Single().Path);
        Assert.Equal(new AgeingBuckets(100, 200, 0, 0, 700), ageing[0].Buckets);
        Assert.Equal(950, ageing[0].NetMinor);
        // The second row has no party, so the party fields must be nullable and come back as null.
        Assert.Null(ageing[1].PartyId);
    }

    [Fact]
    public async Task ReadsTheOpenItemsOfAKind()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            [{"partyId":"{{Party}}","partyCode":"C-001","partyName":"Shree Traders","voucherId":"{{Receipt}}",
              "voucherType":"receipt","number":null,"date":"2026-04-30","dueOn":null,"openMinor":25000}]
            """);

        var items = (await new HttpArapReader(cell.Client()).OpenItemsAsync(Entity, "receivable", "advances", AsAt)).Value!;

        // The kind is placed after side, with asAt still ahead of both.
        Assert.Equal($"/api/v1/arap/open-items?legalEntityId={Entity}&asAt=2026-05-05&side=receivable&kind=advances", cell.Single().Path);
        var item = Assert.Single(items);
        // One tuple checks the voucher id, the date parsed from text and the open amount; number
        // and dueOn are null in this answer.
        Assert.Equal((Receipt, new DateOnly(2026, 4, 30), 25000L), (item.VoucherId, item.Date, item.OpenMinor));
    }

    [Fact]
    public async Task ReadsAPartysStatementOverAPeriod()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"legalEntityId":"{{Entity}}","partyId":"{{Party}}","partyCode":"C-001","partyName":"Shree Traders","side":"receivable",
             "from":"2026-04-01","to":"2026-05-05","openingMinor":0,
             "lines":[{"date":"2026-04-10","kind":"invoice","number":"INV/26-27/0001","voucherId":"{{Invoice}}","documentId":null,
                       "addedMinor":118000,"takenOffMinor":0,"balanceMinor":118000,"movedMinor":null,"note":""}],
             "closingMinor":118000,"unallocatedMinor":0,
             "openItems":[{"partyId":"{{Party}}","partyCode":"C-001","partyName":"Shree Traders","voucherId":"{{Invoice}}",
                           "voucherType":"invoice","number":"INV/26-27/0001","date":"2026-04-10","dueOn":"2026-05-10","openMinor":118000}]}
            """);

        var statement = (await new HttpArapReader(cell.Client()).StatementAsync(Entity, Party, "receivable", new(2026, 4, 1), AsAt)).Value!;

        // The statement query carries from and to instead of asAt, with partyId and side between
        // the entity and the dates.
        Assert.Equal($"/api/v1/arap/statement?legalEntityId={Entity}&partyId={Party}&side=receivable&from=2026-04-01&to=2026-05-05",
            cell.Single().Path);
        Assert.Equal(118000, Assert.Single(statement.Lines).BalanceMinor);
        // Open items inside a statement share the open-items shape, so dueOn parses to a DateOnly
        // here.
        Assert.Equal(new DateOnly(2026, 5, 10), Assert.Single(statement.OpenItems).DueOn);
    }

    [Fact]
    public async Task ReadsTheChaseList()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            [{"partyId":"{{Party}}","partyCode":"C-001","partyName":"Shree Traders","overdueMinor":50000,"overdueInvoices":2,
              "oldestDueOn":"2026-03-01","oldestDaysOverdue":65,"contactName":"Anil","contactPhone":"+919800000000",
              "lastPaidOn":null,"lastPaidMinor":null}]
            """);

        var chase = (await new HttpArapReader(cell.Client()).ChaseAsync(Entity, AsAt)).Value!;

        Assert.Equal($"/api/v1/arap/chase?legalEntityId={Entity}&asAt=2026-05-05", cell.Single().Path);
        var entry = Assert.Single(chase);
        // lastPaidOn is null in the JSON and must come back as a null DateOnly, beside the 65 days
        // overdue read as given.
        Assert.Equal((65, (DateOnly?)null), (entry.OldestDaysOverdue, entry.LastPaidOn));
    }

    /// <summary>The control accounts against their open items, with the causes the cell recorded.</summary>
    [Fact]
    public async Task ReadsTheReconciliationOfBothControlAccounts()
    {
        // On the receivables side, a ledger balance of 1000 against open items of 900 leaves a
        // difference of 100. The single listed difference accounts for it, so unexplainedMinor is
        // 0.
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"legalEntityId":"{{Entity}}","asAt":"2026-05-05",
             "receivables":{"side":"receivable","accountId":null,"accountCode":"1200","accountName":"Trade receivables",
                            "ledgerBalanceMinor":1000,"openItemsMinor":900,"differenceMinor":100,"unexplainedMinor":0,
                            "differences":[{"voucherId":"{{Invoice}}","voucherType":"journal","businessDate":"2026-04-02","amountMinor":100,"reason":"no_open_item"}]},
             "payables":{"side":"payable","accountId":null,"accountCode":null,"accountName":null,
                         "ledgerBalanceMinor":0,"openItemsMinor":0,"differenceMinor":0,"unexplainedMinor":0,"differences":[]},
             "reconciled":false,"notAttributed":1,"notAttributedMinor":100}
            """);

        var reconciliation = (await new HttpArapReader(cell.Client()).ReconcileAsync(Entity, AsAt)).Value!;

        Assert.Equal($"/api/v1/arap/reconciliation?legalEntityId={Entity}&asAt=2026-05-05", cell.Single().Path);
        var difference = Assert.Single(reconciliation.Receivables.Differences);
        Assert.Equal(("no_open_item", new DateOnly(2026, 4, 2)), (difference.Reason, difference.BusinessDate));
        // The payables side has a null account code and name, which must read as null rather than
        // fail.
        Assert.Null(reconciliation.Payables.AccountName);
        Assert.Equal(100, reconciliation.NotAttributedMinor);
    }

    /// <summary>
    /// An allocation sends the document it settles; a reallocation sends the one it moves money off
    /// and the one it moves it onto, and no target of its own. Both carry the screen's retry key.
    /// </summary>
    [Theory]
    [InlineData("allocations", """{"legalEntityId":"ENTITY","fromVoucherId":"RECEIPT","toVoucherId":"INVOICE","amountMinor":5000,"reason":"Part payment"}""")]
    [InlineData("reallocations", """{"legalEntityId":"ENTITY","fromVoucherId":"RECEIPT","offVoucherId":"INVOICE","ontoVoucherId":"OTHER","amountMinor":5000,"reason":"Part payment"}""")]
    public async Task SettlesWithTheFieldsOfItsAction(string action, string body)
    {
        // The cell answers 201 Created with a settlement id and one allocation id.
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"settlementId":"{{Key}}","allocationIds":["{{Other}}"]}""");
        // One command serves both actions. Receipt is the source, Invoice is both the document
        // settled and the one money moves off, and Other is where a reallocation moves it onto.
        var command = new SettlementCommand(Entity, Receipt, Invoice, Invoice, Other, 5000, "Part payment");

        var recorded = (await new HttpArapReader(cell.Client()).SettleAsync(action, command, Key)).Value!;

        // The words ENTITY, RECEIPT, INVOICE and OTHER in the body are replaced by the ids' text.
        // The comparison is exact, so the sent JSON must have this field order and no spaces.
        var expected = body.Replace("ENTITY", Entity.ToString()).Replace("RECEIPT", Receipt.ToString())
            .Replace("INVOICE", Invoice.ToString()).Replace("OTHER", Other.ToString());
        Assert.Equal((HttpMethod.Post, "/api/v1/arap/" + action, expected), cell.Single());
        // The key passed to SettleAsync goes out, in its text form, as the one Idempotency-Key
        // header.
        Assert.Equal(Key.ToString(), cell.Requests[0].Request.Headers.GetValues("Idempotency-Key").Single());
        Assert.Equal(Other, Assert.Single(recorded.AllocationIds));
    }

    [Fact]
    public async Task DraftsAWriteOffForApproval()
    {
        // The answer gives the draft an account (Other) and the lifecycle state submitted.
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"draftId":"{{Key}}","amountMinor":800,"accountId":"{{Other}}","lifecycleState":"submitted"}""");

        var drafted = (await new HttpArapReader(cell.Client())
            .WriteOffAsync(new WriteOffCommand(Entity, Invoice, 800, null, AsAt, "Rounding"), Key)).Value!;

        // The missing account is still sent as an explicit null, and the write-off date goes out
        // as yyyy-MM-dd.
        Assert.Equal((HttpMethod.Post, "/api/v1/arap/write-offs",
            $$"""{"legalEntityId":"{{Entity}}","documentVoucherId":"{{Invoice}}","amountMinor":800,"accountId":null,"writtenOffOn":"2026-05-05","reason":"Rounding"}"""),
            cell.Single());
        Assert.Equal(Key.ToString(), cell.Requests[0].Request.Headers.GetValues("Idempotency-Key").Single());
        // The account chosen by the cell is read back even though the command sent none.
        Assert.Equal(("submitted", Other), (drafted.LifecycleState, drafted.AccountId));
    }

    /// <summary>A refusal reaches the screen in the words for its code; an unknown code falls to its status.</summary>
    [Theory]
    [InlineData(409, "arap_party_mismatch", "Choose documents belonging to the same customer or supplier.")]
    [InlineData(409, "posting_period_locked", "That accounting period is closed. Ask your finance administrator to review it.")]
    [InlineData(403, "forbidden", "Your role cannot make this change.")]
    [InlineData(422, "something_new", "The change could not be completed. Refresh and check the document, date and amount.")]
    public async Task PutsARefusalIntoWords(int status, string code, string words)
    {
        // Every request is refused with a problem+json body carrying the given code and status.
        var cell = new CellStub(_ => CellStub.Problem((HttpStatusCode)status, code));

        var result = await new HttpArapReader(cell.Client()).ChaseAsync(Entity, AsAt);

        // Known codes map to their own sentence, whatever their status. The unknown code with
        // status 422 gets the general sentence for that status.
        Assert.Equal(words, ArapWords.Failure(result.Failure!));
    }

    [Fact]
    public async Task SaysAnUnreachableCellCanBeRetried()
    {
        // Throwing from the handler acts as a cell that cannot be reached; the reader must return
        // a failure, not let the exception out.
        var cell = new CellStub(_ => throw new HttpRequestException("down"));

        var result = await new HttpArapReader(cell.Client()).SummaryAsync(Entity, AsAt);

        Assert.Equal("The service cannot be reached. Your request can be retried safely.", ArapWords.Failure(result.Failure!));
    }
}
