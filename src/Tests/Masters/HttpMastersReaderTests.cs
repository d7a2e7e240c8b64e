using System.Net;
using System.Net.Http;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Masters;

/// <summary>The item jobs of Master data, as the reader sends them to the cell.</summary>
public sealed class HttpMastersReaderTests
{
    private static readonly Guid ItemId = Guid.Parse("0b7e3c1a-5d2f-4e8a-9c6b-1a2b3c4d5e6f");

    private static HttpMastersReader Reader(CellStub cell) =>
        new(cell.Http(), CellStub.Tenant, _ => Task.FromResult<string?>("token"));

    [Fact]
    public async Task CreatesAnItemRevisesItNamesItAgainAndListsItsPage()
    {
        // The stub answers by path and method: the create, the revision and the alias each return
        // an id, and anything else gets one page of items.
        var cell = new CellStub(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/masters/items" when request.Method == HttpMethod.Post =>
                CellStub.Reply(HttpStatusCode.Created, $$"""{"itemId":"{{ItemId}}"}"""),
            var path when path.EndsWith("/revisions", StringComparison.Ordinal) =>
                CellStub.Reply(HttpStatusCode.Created, $$"""{"revisionId":"{{ItemId}}"}"""),
            var path when path.EndsWith("/aliases", StringComparison.Ordinal) =>
                CellStub.Reply(HttpStatusCode.Created, $$"""{"aliasId":"{{ItemId}}"}"""),
            _ => CellStub.Reply(HttpStatusCode.OK, $$"""
                {"items":[{"itemId":"{{ItemId}}","itemCode":"CELL-21700","categoryKey":"cell","trackingMode":"lot",
                "state":"active","name":"21700 cell","uqcCode":"NOS","hsnSacCode":null}],"nextCursor":"c2"}
                """),
        });
        var reader = Reader(cell);

        // " 8507 " is sent trimmed, and the valid-from date goes out as yyyy-MM-dd.
        var created = await reader.CreateItemAsync(new NewItem("CELL-21700", "cell", "lot", "21700 cell", "NOS", " 8507 ",
            null, new DateOnly(2025, 4, 1), "INR21700-50E", null));
        // An HSN of only spaces is sent as null rather than as blanks.
        var revised = await reader.ReviseItemAsync(ItemId, new NewRevision("21700 cell 5 Ah", "NOS", "  ", null,
            new DateOnly(2025, 5, 1), "Capacity", null));
        var alias = await reader.AddAliasAsync(ItemId, "50E", "oem-model", null);
        // Search text is percent-escaped, so a space becomes %20 and & becomes %26. The cursor is
        // sent as "after", and the page size is fixed at 50.
        var page = await reader.ListItemsAsync(new ItemFilter(Search: "21700 & co", Cursor: "c1"));

        Assert.Equal(ItemId, created.Value!.ItemId);
        Assert.True(revised.Ok && alias.Ok);
        var row = Assert.Single(page.Value!.Items);
        // The row's hsnSacCode is null, so the item is flagged as needing an HSN.
        Assert.True(row.NeedsHsn);
        Assert.Equal("c2", page.Value.NextCursor);
        Assert.Equal(
        [
            "POST /api/v1/masters/items",
            $"POST /api/v1/masters/items/{ItemId}/revisions",
            $"POST /api/v1/masters/items/{ItemId}/aliases",
            "GET /api/v1/masters/items?limit=50&search=21700%20%26%20co&after=c1",
        ], cell.Requests.Select(request => $"{request.Method} {request.Path}"));
        Assert.Contains("\"hsnSacCode\":\"8507\",", cell.Requests[0].Body);
        Assert.Contains("\"validFrom\":\"2025-04-01\"", cell.Requests[0].Body);
        // An alias given at creation goes inside the create body as an oem-model alias with no
        // brand.
        Assert.Contains("\"aliases\":[{\"aliasText\":\"INR21700-50E\",\"aliasKind\":\"oem-model\",\"brandId\":null}]", cell.Requests[0].Body);
        Assert.Contains("\"hsnSacCode\":null,", cell.Requests[1].Body);
        Assert.Contains("\"validFrom\":\"2025-05-01\",\"reason\":\"Capacity\"", cell.Requests[1].Body);
        // A separate alias post sends only the alias, with brandId as an explicit null.
        Assert.Equal("""{"aliasText":"50E","aliasKind":"oem-model","brandId":null}""", cell.Requests[2].Body);
    }

    [Fact]
    public async Task AnAliasLookupEscapesTheNameAndKeepsEveryItemThatAnswersToIt()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            [{"itemId":"{{ItemId}}","itemCode":"CELL-A","name":"Cell A","alias":"50E/2","aliasKind":"oem-model","itemState":"active"},
             {"itemId":"{{Guid.Empty}}","itemCode":"CELL-B","name":"Cell B","alias":"50E/2","aliasKind":"supplier-part","brandName":"Molicel","itemState":"active"}]
            """);

        var matches = (await Reader(cell).LookupAliasAsync("50E/2")).Value!;

        // The slash in the alias is escaped to %2F, so it cannot split the path.
        Assert.Equal("/api/v1/masters/items/lookup?alias=50E%2F2", cell.Single().Path);
        // Both items answering to the same alias are kept, in the order the cell sent them.
        Assert.Equal(["CELL-A", "CELL-B"], matches.Select(match => match.ItemCode));
        // A brandName missing from the answer reads as null.
        Assert.Equal([null, "Molicel"], matches.Select(match => match.BrandName));
    }

    [Fact]
    public async Task AUnitIsReadByItsUqcCodeAndShownByIt()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, """[{"uqcCode":"NOS","description":"Numbers"}]""");

        var unit = Assert.Single((await Reader(cell).ListUqcCodesAsync()).Value!);

        Assert.Equal("/api/v1/masters/uqc", cell.Single().Path);
        Assert.Equal("NOS", unit.Code);
        // A unit's text form is its code, which is what a list of units displays.
        Assert.Equal("NOS", unit.ToString());
    }
}
