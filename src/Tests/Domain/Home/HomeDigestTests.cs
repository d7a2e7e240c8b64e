/*
 * Runs the home page's digest through the real HTTP readers against one CellStub that routes by
 * path. It then checks the attention lines and setup steps that HomeDigest builds from the
 * answers. Read collects the five summaries into HomeFacts. The Stock, Purchases, Sales, Money and
 * Bom helpers write the JSON each reader expects, varying only the counts and amounts under test.
 * The first test checks each line's text, target and tone and their order. The second checks that
 * zero counts, or summaries missing altogether, give no lines, and that an empty company leaves
 * every setup step undone.
 */
using System.Net;
using Dalvodor.Windows.ClientGate.Domain.Arap;
using Dalvodor.Windows.ClientGate.Domain.Home;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Manufacturing;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Home;

/// <summary>The home page's digest of what the readers answered.</summary>
public sealed class HomeDigestTests
{
    private static readonly Guid Entity = Guid.Parse("1b2c3d4e-5f60-4a1b-8c2d-3e4f5a6b7c8d");

    /// <summary>Reads the five summaries the way the home page does, each answered by the stub.</summary>
    private static async Task<(HomeFacts Facts, CellStub Cell)> Read(
        string stock, string purchases, string sales, string money, string boms)
    {
        // Routing by AbsolutePath ignores the query, so the arap summary matches whatever asAt it
        // carries. Any other path gets the BOM list body, which is where HttpBomReader's request
        // ends up.
        var cell = new CellStub(request => CellStub.Reply(HttpStatusCode.OK,
            request.RequestUri!.AbsolutePath switch
            {
                "/api/v1/inventory/summary" => stock,
                "/api/v1/purchase/summary" => purchases,
                "/api/v1/sales/summary" => sales,
                "/api/v1/arap/summary" => money,
                _ => boms,
            }));
        // Four readers take the HttpClient, tenant and bearer directly, while HttpArapReader takes
        // a CellClient built from the same stub.
        Func<CancellationToken, Task<string>> bearer = _ => Task.FromResult("token");
        // The reads run one after another. Value is null for any read that failed, and HomeFacts
        // accepts that, as the second test shows.
        var facts = new HomeFacts(
            (await new HttpInventoryReader(cell.Http(), CellStub.Tenant, bearer).SummarizeAsync(Entity)).Value,
            (await new HttpPurchaseReader(cell.Http(), CellStub.Tenant, bearer).SummarizeAsync(Entity)).Value,
            (await new HttpSalesReader(cell.Http(), CellStub.Tenant, bearer).SummarizeAsync(Entity)).Value,
            (await new HttpArapReader(cell.Client()).SummaryAsync(Entity, new DateOnly(2026, 4, 1))).Value,
            (await new HttpBomReader(cell.Http(), CellStub.Tenant, bearer).ListAsync()).Value);
        return (facts, cell);
    }

    private static string Stock(int below, int quarantine) =>
        $$"""{"legalEntityId":"{{Entity}}","totalValueMinor":0,"itemsInStock":0,"belowReorder":{{below}},"withQuarantine":{{quarantine}},"items":[]}""";

    private static string Purchases(int late, int unbilled) =>
        $$"""{"legalEntityId":"{{Entity}}","ordersPastDue":{{late}},"unbilledReceipts":{{unbilled}}}""";

    private static string Sales(int overLimit) =>
        $$"""{"legalEntityId":"{{Entity}}","customersOverLimit":{{overLimit}}}""";

    private static string Money(long overdue, int chase, long payableOverdue, long dueSoon) =>
        $$"""{"legalEntityId":"{{Entity}}","asAt":"2026-04-01","receivableOverdueMinor":{{overdue}},"customersToChase":{{chase}},"payableOverdueMinor":{{payableOverdue}},"payableDueSoonMinor":{{dueSoon}},"reconciled":true}""";

    private static string Bom(string state) =>
        $$"""{"bomId":"{{Guid.NewGuid()}}","productItemId":"{{Guid.NewGuid()}}","productCode":"PK-48","siteId":"{{Guid.NewGuid()}}","siteCode":"S1","currentVersion":1,"state":"{{state}}","updatedAt":"2026-03-30T10:00:00+05:30","approvedVersion":null}""";

    [Fact]
    public async Task TheReadersAnswersBecomeTheAttentionLinesMostUrgentFirst()
    {
        // The overdue 12_345_600 minor units are 123,456.00 rupees, shown in Indian grouping as
        // ₹1,23,456. Due soon, 500_000 becomes ₹5,000, while zero counts such as quarantine and
        // late orders add no line.
        var (facts, cell) = await Read(
            Stock(below: 1, quarantine: 0),
            Purchases(late: 0, unbilled: 3),
            Sales(overLimit: 2),
            Money(overdue: 12_345_600, chase: 2, payableOverdue: 0, dueSoon: 500_000),
            $"[{Bom("submitted")},{Bom("approved")}]");

        var lines = HomeDigest.Attention(facts).Select(item => (item.Text, item.Target, item.Tone));

        // The lines come critical first, then warnings, then info. A count of one is written as
        // "One", as with the single item below reorder and the one submitted material list beside
        // an approved one.
        Assert.Equal(
        [
            ("₹1,23,456 from customers is overdue", HomeTarget.Money, AttentionTone.Critical),
            ("One item is below its reorder level", HomeTarget.Stock, AttentionTone.Warning),
            ("₹5,000 of supplier bills falls due this week", HomeTarget.Money, AttentionTone.Warning),
            ("2 customers are over their credit limit", HomeTarget.Sales, AttentionTone.Warning),
            ("3 deliveries are waiting for their supplier bill", HomeTarget.Purchases, AttentionTone.Info),
            ("One material list is waiting for review", HomeTarget.Boms, AttentionTone.Info),
        ], lines);
        // The arap summary is the read that carries the 1 April date in its query.
        Assert.Contains(cell.Requests, request =>
            request.Path == $"/api/v1/arap/summary?legalEntityId={Entity}&asAt=2026-04-01");
    }

    [Fact]
    public async Task AnEmptyCompanyHasNothingToAttendToAndEverySetupStepToDo()
    {
        var (facts, _) = await Read(Stock(0, 0), Purchases(0, 0), Sales(0), Money(0, 0, 0, 0), "[]");

        Assert.Empty(HomeDigest.Attention(facts));
        // HomeFacts with every summary null, as when every read failed, also yields no lines.
        Assert.Empty(HomeDigest.Attention(new HomeFacts(null, null, null, null, null)));
        // With all five counts at zero, five steps come back and none is done; the first three all
        // lead to the Company target.
        var steps = HomeDigest.Setup(new SetupFacts(Companies: 0, Sites: 0, Warehouses: 0, Items: 0, Boms: 0));
        Assert.All(steps, step => Assert.False(step.Done));
        Assert.Equal(
            [HomeTarget.Company, HomeTarget.Company, HomeTarget.Company, HomeTarget.Masters, HomeTarget.Boms],
            steps.Select(step => step.Target));
    }
}
