/*
 * Checks CompanySetupWriter against a stubbed cell. CellStub answers each request through a
 * delegate and keeps its path and body, so the tests check what was sent and how many requests
 * went out. One test makes a company, a site and a warehouse in turn and checks the endpoints and
 * the JSON bodies. The other checks how a site post that got no reply is settled by reading the
 * site listing.
 */
using System.Net;
using System.Net.Http;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Setup;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Setup;

/// <summary>Company setup: a company, its site and a warehouse under the site.</summary>
public sealed class CompanySetupWriterTests
{
    private static readonly Guid EntityId = Guid.Parse("5a4b3c2d-1e0f-4a9b-8c7d-6e5f4a3b2c1d");
    private static readonly Guid SiteId = Guid.Parse("9e8d7c6b-5a49-4382-9170-a1b2c3d4e5f6");
    /// <summary>
    /// Its pincode, 380015, is the value the lost-post theory compares with the listed site.
    /// </summary>
    private static readonly NewSetupSite Site = new(SiteId, EntityId, "AHM1", "Ahmedabad works", "24",
        "Plot 4, GIDC", null!, "Ahmedabad", "380015");

    [Fact]
    public async Task CreatesACompanyASiteAndAWarehouse()
    {
        // One canned 201 reply serves all three posts, so the same JSON supplies the entity, site
        // and warehouse ids.
        var cell = new CellStub(_ => CellStub.Reply(HttpStatusCode.Created, $$"""
            {"legalEntityId":"{{EntityId}}","siteId":"{{SiteId}}","warehouseId":"{{SiteId}}"}
            """));
        var writer = new CompanySetupWriter(cell.Client());

        var company = await writer.CreateAsync(EntityId, "Volta Packs Private Limited");
        var site = await writer.CreateSiteAsync(Site);
        var store = await writer.CreateWarehouseAsync(new NewSetupWarehouse(SiteId, SiteId, "RM1", "Raw materials"));

        Assert.Equal(EntityId, company.Value!.LegalEntityId);
        Assert.Equal(SiteId, site.Value!.SiteId);
        Assert.Equal(SiteId, store.Value!.WarehouseId);
        Assert.Equal(["/api/v1/ledger/legal-entities", "/api/v1/masters/sites", "/api/v1/masters/warehouses"],
            cell.Requests.Select(request => request.Path));
        Assert.Equal($$"""{"legalEntityId":"{{EntityId}}","entityName":"Volta Packs Private Limited"}""", cell.Requests[0].Body);
        Assert.Contains("\"siteCode\":\"AHM1\",\"name\":\"Ahmedabad works\",\"stateCode\":\"24\"", cell.Requests[1].Body);
        Assert.Contains($"\"siteId\":\"{SiteId}\",\"warehouseCode\":\"RM1\",\"name\":\"Raw materials\"", cell.Requests[2].Body);
    }

    /// <summary>A site post whose answer was lost counts as made only when the listing shows that exact site.</summary>
    [Theory]
    [InlineData(0, "380015", true)]
    [InlineData(0, "380016", false)]
    [InlineData(403, "380015", false)]
    public async Task ALostSitePostIsRecognisedOnlyFromTheSameSite(int refusal, string listedPincode, bool made)
    {
        // A post either fails with a connection reset (refusal 0) or comes back as a problem with
        // the given status. Any other request is the listing read, and it returns one site whose
        // pincode changes from case to case.
        var cell = new CellStub(request => request.Method == HttpMethod.Post
            ? refusal == 0 ? throw new HttpRequestException("Connection reset") : CellStub.Problem((HttpStatusCode)refusal, "forbidden")
            : CellStub.Reply(HttpStatusCode.OK, $$"""
                [{"siteId":"{{SiteId}}","legalEntityId":"{{EntityId}}","siteCode":"AHM1","name":"Ahmedabad works",
                  "line1":"Plot 4, GIDC","city":"Ahmedabad","stateCode":"24","pincode":"{{listedPincode}}","state":"active"}]
                """));

        var result = await new CompanySetupWriter(cell.Client()).CreateSiteAsync(Site);

        Assert.Equal(made, result.Ok);
        // A 403 is a plain refusal, so only the post is sent. A reset leads to a second request
        // that lists the sites, and a listed pincode of 380016 against the posted 380015 leaves
        // the site not made.
        Assert.Equal(refusal == 403 ? 1 : 2, cell.Requests.Count);
    }
}
