/*
 * Checks HttpInventoryReader against a stub cell. The tests cover the stock summary, where stock
 * stands, movement pages, posting and reversing movements, and setting a reorder level. Each test
 * asserts the request sent and the typed result. The last test shows a problem reply coming back
 * as a Failure with the cell's code.
 */
using System.Net;
using System.Net.Http;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Inventory;

/// <summary>The routes and bodies the Inventory screen's reader sends, and what it makes of the answers.</summary>
public sealed class HttpInventoryReaderTests
{
    private static readonly Guid Entity = Guid.Parse("0b6f2a7e-1c3d-4e5f-8a9b-0c1d2e3f4a5b");
    private static readonly Guid Item = Guid.Parse("1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d");
    private static readonly Guid Store = Guid.Parse("2b3c4d5e-6f7a-4b8c-9d0e-1f2a3b4c5d6e");
    private static readonly Guid Movement = Guid.Parse("3c4d5e6f-7a8b-4c9d-8e1f-2a3b4c5d6e7f");

    /// <summary>
    /// Built with the stub's tenant and a token function that returns fixed text.
    /// </summary>
    private static HttpInventoryReader Reader(CellStub cell) =>
        new(cell.Http(), CellStub.Tenant, _ => Task.FromResult("token"));

    [Fact]
    public async Task ReadsTheStockByItemWithItsValueAndReorderState()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"legalEntityId":"{{Entity}}","totalValueMinor":1234550,"itemsInStock":1,"belowReorder":1,"withQuarantine":1,
             "items":[{"itemId":"{{Item}}","itemCode":"CELL-21700","name":"21700 cell","categoryKey":"cell","trackingMode":"lot",
                       "uqcCode":"NOS","onHand":120.5,"available":100.5,"quarantined":20,"onHold":0,"rejected":0,
                       "valueMinor":1234550,"averageCostMinor":null,"reorderLevel":150,"belowReorder":true,"warehouseCount":2}]}
            """);

        var summary = await Reader(cell).SummarizeAsync(Entity);

        Assert.Equal((HttpMethod.Get, $"/api/v1/inventory/summary?legalEntityId={Entity}", (string?)null), cell.Single());
        Assert.Equal(1234550, summary.Value!.TotalValueMinor);
        var item = Assert.Single(summary.Value.Items);
        // Quantities read as decimals, fractional or whole, and the below-reorder flag passes
        // through from the reply.
        Assert.Equal((120.5m, 20m, 150m, true), (item.OnHand, item.Quarantined, item.ReorderLevel, item.BelowReorder));
        // A null average cost stays null rather than turning into zero.
        Assert.Null(item.AverageCostMinor);
    }

    [Theory]
    [InlineData(false, "")]
    [InlineData(true, "&itemId=1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d")]
    public async Task ListsWhereStockStandsByStoreStatusAndLot(bool oneItem, string itemQuery)
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            [{"warehouseId":"{{Store}}","warehouseCode":"WH-A","warehouseName":"Main store","itemId":"{{Item}}",
              "status":"quarantined","lotId":null,"lotCode":"L-0425","onHand":20}]
            """);

        var locations = await Reader(cell).ListLocationsAsync(Entity, oneItem ? Item : null);

        Assert.Equal($"/api/v1/inventory/locations?legalEntityId={Entity}{itemQuery}", cell.Single().Path);
        var location = Assert.Single(locations.Value!);
        // The lot code is kept even though the lot id is null.
        Assert.Equal(("WH-A", "quarantined", "L-0425", 20m), (location.WarehouseCode, location.Status, location.LotCode, location.OnHand));
    }

    [Fact]
    public async Task ListsTheMovementsNewestFirstAndMarksWhatWasUndone()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"movements":[{"movementId":"{{Movement}}","seq":41,"kind":"issue","businessDate":"2026-05-04","itemId":"{{Item}}",
                           "quantityBase":-12,"reversedByMovementId":"{{Store}}"}],"nextCursor":"a+b"}
            """);

        // Only the entity and a limit of 200 are set.
        var page = await Reader(cell).ListMovementsAsync(new MovementFilter(Entity, Limit: 200));

        // The limit comes first, then the entity, and unset filter fields are omitted.
        Assert.Equal($"/api/v1/inventory/movements?limit=200&legalEntityId={Entity}", cell.Single().Path);
        var movement = Assert.Single(page.Value!.Movements);
        // Issue quantities stay negative, and a reversing movement's id marks the movement as
        // undone.
        Assert.Equal((new DateOnly(2026, 5, 4), -12m, (Guid?)Store), (movement.BusinessDate, movement.QuantityBase, movement.ReversedByMovementId));
        // The cursor is returned as raw text, with the + not decoded to a space.
        Assert.Equal("a+b", page.Value.NextCursor);
    }

    [Fact]
    public async Task PostsAStatusChangeUnderItsOwnIdAsIdempotencyKey()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"movementId":"{{Movement}}"}""");

        // The movement carries its own id, which names it in the body and in the key.
        var posted = await Reader(cell).PostMovementAsync(new NewMovement(
            Movement, "release", Store, Item, 5m, LotCode: "L-0425", Status: "quarantined", ToStatus: "available",
            SourceKind: "iqc", SourceReference: "IQC-7"));

        var (method, path, body, request) = Assert.Single(cell.Requests);
        Assert.Equal((HttpMethod.Post, "/api/v1/inventory/movements"), (method, path));
        // Contains is used because more fields follow. It pins the order of the leading fields and
        // shows 5m written as the number 5.
        Assert.Contains($$"""{"movementId":"{{Movement}}","kind":"release","warehouseId":"{{Store}}","itemId":"{{Item}}","quantity":5,""", body);
        Assert.Contains("\"status\":\"quarantined\",\"toStatus\":\"available\"", body);
        // Resending the same movement sends the same key.
        Assert.Equal(Movement.ToString("D"), Assert.Single(request.Headers.GetValues("Idempotency-Key")));
        Assert.Equal(Movement, posted.Value!.MovementId);
    }

    [Fact]
    public async Task UndoesAMovementWithItsReason()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"movementId":"{{Store}}"}""");

        var undone = await Reader(cell).ReverseMovementAsync(Movement, "Issued to the wrong order");

        // The reason is the body's only field.
        Assert.Equal((HttpMethod.Post, $"/api/v1/inventory/movements/{Movement}/reverse", """{"reason":"Issued to the wrong order"}"""), cell.Single());
        // The result carries the reversing movement's id from the reply.
        Assert.Equal(Store, undone.Value!.MovementId);
    }

    [Fact]
    public async Task SetsAnItemsReorderLevelForTheEntity()
    {
        // Every request gets a 409 problem carrying this code.
        var cell = new CellStub(_ => CellStub.Problem(HttpStatusCode.Conflict, "inventory_value_invalid"));

        var set = await Reader(cell).SetReorderLevelAsync(Entity, Item, 25.5m);

        // 25.5 is written as a JSON number.
        Assert.Equal((HttpMethod.Post, "/api/v1/inventory/reorder-levels",
            $$"""{"legalEntityId":"{{Entity}}","itemId":"{{Item}}","reorderLevel":25.5}"""), cell.Single());
        // The reader returns the cell's code as its failure instead of a value.
        Assert.Equal("inventory_value_invalid", set.Failure!.Code);
    }
}
