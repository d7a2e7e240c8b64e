/*
 * Checks HttpLedgerReader against a stub cell. Each test queues a canned reply and calls one
 * reader method. It then asserts the method, route, query and JSON body the reader sent, and what
 * the reader built from the reply. Draft lists, decisions, transitions and posts, voucher pages,
 * the trial balance, periods and number series each get a test. Every reader comes from Reader, so
 * every test uses the stub's client, the stub's tenant and a token function that returns a fixed
 * string. The stub records requests in the order they are sent, and the periods-and-series test
 * depends on that order.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Ledger;

/// <summary>Each job of the ledger screen as it reaches the cell through <see cref="HttpLedgerReader"/>.</summary>
public sealed class HttpLedgerReaderTests
{
    /// <summary>
    /// Fixed ids make the expected routes and bodies exact text. Some ids are reused in replies
    /// where any id would do, such as Draft as a voucher id and an account id.
    /// </summary>
    private static readonly Guid Entity = Guid.Parse("11111111-2222-4333-8444-555555555555");
    private static readonly Guid Period = Guid.Parse("66666666-7777-4888-9999-aaaaaaaaaaaa");
    private static readonly Guid Draft = Guid.Parse("bbbbbbbb-cccc-4ddd-8eee-ffffffffffff");
    private static readonly Guid Approval = Guid.Parse("01010101-0202-4303-8404-050505050505");
    private static readonly Guid Series = Guid.Parse("0a0a0a0a-0b0b-4c0c-8d0d-0e0e0e0e0e0e");

    /// <summary>
    /// A new reader is built for each call, and its token function ignores its argument.
    /// </summary>
    private static ILedgerReader Reader(CellStub cell) => new HttpLedgerReader(cell.Http(), CellStub.Tenant, _ => Task.FromResult("token"));

    /// <summary>
    /// Parses the body of the one recorded request. Tests can then check single fields where exact
    /// text would depend on a timestamp or on property order.
    /// </summary>
    private static JsonElement Body(CellStub cell) => JsonDocument.Parse(cell.Single().Body!).RootElement;

    [Fact]
    public async Task ReadsTheDraftsOfOneState()
    {
        // The two-dollar raw string leaves single braces as JSON and only interpolates the doubled
        // ones, here the ids.
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            [{"draftId":"{{Draft}}","voucherType":"credit_note","legalEntityId":"{{Entity}}","businessDate":"2026-05-05",
              "lifecycleState":"awaiting_approval","concurrencyVersion":3,"amountMinor":1180000,"lineCount":2,
              "createdBySubject":"eng.meera@demo.example","createdAt":"2026-05-05T09:00:00Z","lastEventAt":null}]
            """);

        var drafts = (await Reader(cell).ListDraftsAsync(Entity, "awaiting_approval")).Value!;

        // A GET sends no body, so the third element is null. The cast gives the expected tuple the
        // nullable string type of the stub's record.
        Assert.Equal((HttpMethod.Get, $"/api/v1/ledger/drafts?legalEntityId={Entity}&state=awaiting_approval", (string?)null), cell.Single());
        // 1180000 minor units divided by 100 shows as ₹11,800. The snake_case type becomes words,
        // and the mail-style creator becomes a given name.
        Assert.Equal("Credit note, 05 May 2026, ₹11,800, prepared by Meera", Assert.Single(drafts).ToString());
    }

    /// <summary>An approval runs four hours from now; sending a draft back carries no expiry.</summary>
    [Theory]
    [InlineData(true, "approved")]
    [InlineData(false, "rejected")]
    public async Task DecidesADraft(bool approve, string eventType)
    {
        // A decision reply carries only the new event's id.
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""{"eventId":"{{Approval}}"}""");

        var decided = (await Reader(cell).DecideDraftAsync(Draft, approve)).Value!;

        Assert.Equal($"/api/v1/ledger/drafts/{Draft}/decisions", cell.Single().Path);
        var body = Body(cell);
        Assert.Equal(eventType, body.GetProperty("eventType").GetString());
        // The reason is null for both outcomes.
        Assert.Equal(JsonValueKind.Null, body.GetProperty("reason").ValueKind);
        // The reader sets the expiry four hours after its own clock before sending. UtcNow is read
        // later, so the gap is at most four hours, and the 3.9 lower bound allows six minutes of
        // delay.
        if (approve)
            Assert.InRange(body.GetProperty("expiresAt").GetDateTimeOffset() - DateTimeOffset.UtcNow, TimeSpan.FromHours(3.9), TimeSpan.FromHours(4));
        else
            Assert.Equal(JsonValueKind.Null, body.GetProperty("expiresAt").ValueKind);
        // The returned event id comes from the reply and not from the request.
        Assert.Equal(Approval, decided.EventId);
    }

    /// <summary>A draft whose approval ran out goes back as submitted, with no expiry.</summary>
    [Fact]
    public async Task SendsADraftBackForApproval()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""{"eventId":"{{Approval}}"}""");

        await Reader(cell).TransitionDraftAsync(Draft, "submitted");

        // Exact text pins the property order, and it shows that null expiry and reason are written
        // out rather than left out.
        Assert.Equal((HttpMethod.Post, $"/api/v1/ledger/drafts/{Draft}/transitions", """{"eventType":"submitted","expiresAt":null,"reason":null}"""),
            cell.Single());
    }

    [Fact]
    public async Task PostsAnApprovedDraftUnderItsApprovalAndSeries()
    {
        // 201 Created with replayed false, as for a first post.
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"voucherId":"{{Series}}","fiscalNumber":7,"replayed":false}""");

        // The reader is passed expected version 4, the approval event and the number series.
        var posted = (await Reader(cell).PostDraftAsync(Draft, 4, Approval, Series)).Value!;

        Assert.Equal($"/api/v1/ledger/drafts/{Draft}/post", cell.Single().Path);
        var body = Body(cell);
        // The version travels as a JSON number, so it reads back as an Int64.
        Assert.Equal((4L, Approval, Series), (body.GetProperty("expectedVersion").GetInt64(),
            body.GetProperty("approvalEventId").GetGuid(), body.GetProperty("seriesId").GetGuid()));
        // The draft id is the post's idempotency key, so a repeated post replays rather than posting twice.
        Assert.Equal(Draft.ToString(), cell.Requests[0].Request.Headers.GetValues("Idempotency-Key").Single());
        // The fiscal number comes from the reply.
        Assert.Equal(7, posted.FiscalNumber);
    }

    [Fact]
    public async Task ReadsAPageOfVouchersOfATypeFromACursor()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"items":[{"voucherId":"{{Draft}}","voucherType":"invoice","legalEntityId":"{{Entity}}","periodId":"{{Period}}",
                       "businessDate":"2026-05-05","isClosingEntry":false,"settleableAmountMinor":null,"seriesId":null,
                       "fiscalNumber":null,"draftId":null,"reversalOf":null,"correctsVoucherId":null,"amountMinor":500,
                       "lineCount":2,"actorSubject":"sys","postedAt":"2026-05-05T10:00:00Z"}],
             "nextCursor":"c2"}
            """);

        // Period set, the next two filter fields null, type invoice, limit 50, and a cursor that
        // contains & and =.
        var page = (await Reader(cell).ListVouchersAsync(Entity, new VoucherFilter(Period, null, null, "invoice", 50, "a&b=c"))).Value!;

        // Query order is entity, limit, period, type, cursor, and the two null fields are omitted.
        // The cursor is escaped to a%26b%3Dc so it stays one value instead of splitting into extra
        // parameters.
        Assert.Equal($"/api/v1/ledger/vouchers?legalEntityId={Entity}&limit=50&periodId={Period}&voucherType=invoice&cursor=a%26b%3Dc",
            cell.Single().Path);
        // nextCursor is handed back unchanged for fetching the next page.
        Assert.Equal(("c2", Period), (page.NextCursor, Assert.Single(page.Items).PeriodId));
    }

    [Fact]
    public async Task ReadsThePeriodsTrialBalance()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"legalEntityId":"{{Entity}}","periodId":"{{Period}}","periodStart":"2026-05-01","periodEnd":"2026-06-01",
             "periodState":"open","voucherCount":3,"periodDebitMinor":1000,"periodCreditMinor":1000,
             "closingDebitMinor":5000,"closingCreditMinor":4200,
             "lines":[{"accountId":"{{Draft}}","accountCode":"1200","accountName":"Receivables","normalSide":"debit",
                       "periodDebitMinor":1000,"periodCreditMinor":0,"closingDebitMinor":5000,"closingCreditMinor":0}]}
            """);

        var balance = (await Reader(cell).ReadTrialBalanceAsync(Entity, Period)).Value!;

        Assert.Equal($"/api/v1/ledger/trial-balance?legalEntityId={Entity}&periodId={Period}", cell.Single().Path);
        // Period debits and credits are both 1000, so the false result comes from the closing
        // columns: 5000 debit against 4200 credit leaves an imbalance of 800.
        Assert.Equal((false, 800L), (balance.IsBalanced, balance.ImbalanceMinor));
        // The line's period net is its period debit 1000 minus credit 0.
        Assert.Equal(1000, Assert.Single(balance.Lines).PeriodNetMinor);
    }

    [Fact]
    public async Task ReadsThePeriodsAndTheNumberSeries()
    {
        // One stub serves both routes. A path ending in "periods" gets the period list, and any
        // other path gets the series list.
        var cell = new CellStub(request => CellStub.Reply(HttpStatusCode.OK, request.RequestUri!.AbsolutePath.EndsWith("periods")
            ? $$"""[{"periodId":"{{Period}}","periodStart":"2026-05-01","periodEnd":"2026-06-01","periodState":null,"stateRevision":1,"reopenDeadline":null}]"""
            : $$"""[{"seriesId":"{{Series}}","legalEntityId":"{{Entity}}","documentClass":"invoice","seriesPrefix":"INV/26-27/","gstin":"27AAAAA0000A1Z5","fiscalYearStartYear":2026,"nextNumber":8}]"""));

        var periods = (await Reader(cell).ListPeriodsAsync(Entity)).Value!;
        var series = (await Reader(cell).ListSeriesAsync(Entity)).Value!;

        // Both requests are scoped by the entity id and arrive in call order.
        Assert.Equal([$"/api/v1/ledger/periods?legalEntityId={Entity}", $"/api/v1/ledger/series?legalEntityId={Entity}"],
            cell.Requests.Select(request => request.Path));
        // The label is built from the period's start even though its state is null.
        Assert.Equal("May 2026", Assert.Single(periods).Label);
        // CodeOf takes the prefix's leading segment before its first slash.
        Assert.Equal("INV", NumberSeries.CodeOf(Assert.Single(series).SeriesPrefix));
    }
}
