// Stand-in for the cell's inventory: stock movements (posted by hand or by the purchase and sales
// stand-ins), their reversals, and everything read from them — stock by item and by location, lots,
// serials and the weighted average cost of what came in — plus reorder levels.
using System.Text.Json.Serialization;

namespace Stubs;

/// <summary>A change to one stock position: a warehouse, a status and a lot.</summary>
public sealed record StockLeg(Guid Warehouse, string Status, Guid? Lot, decimal Quantity);
public sealed record Lot(Guid LotId, Guid ItemId, string ItemCode, string LotCode, DateTimeOffset CreatedAt)
{
    public decimal OnHand => Inventory.Movements.SelectMany(movement => movement.Legs).Where(leg => leg.Lot == LotId).Sum(leg => leg.Quantity);
}
public sealed record ReorderPolicy(Guid PolicyId, Guid LegalEntityId, Guid ItemId, string ItemCode, decimal ReorderLevel, DateOnly ValidFrom)
{
    public DateOnly? ValidTo { get; set; }
}

public sealed record Movement(Guid MovementId, long Seq, string Kind, DateOnly BusinessDate, Guid LegalEntityId, Guid ItemId, Guid WarehouseId,
    Guid? ToWarehouseId, string Status, string? ToStatus, Guid? LotId, decimal QuantityBase, string EnteredUqc, decimal? UnitCostMinor, string SourceKind,
    string? SourceReference, string? Reason, Guid? ReversesMovementId, List<string> Serials, [property: JsonIgnore] List<StockLeg> Legs)
{
    public DateTimeOffset CreatedAt { get; init; } = Cell.Now;
    public string ItemCode => Masters.ItemOf(ItemId)!.ItemCode;
    public string ItemName => Masters.ItemOf(ItemId)!.Name;
    public string WarehouseCode => Masters.WarehouseOf(WarehouseId)!.WarehouseCode;
    public string? ToWarehouseCode => ToWarehouseId is { } to ? Masters.WarehouseOf(to)!.WarehouseCode : null;
    public string? LotCode => Inventory.Lots.FirstOrDefault(lot => lot.LotId == LotId)?.LotCode;
    public decimal EnteredQuantity => QuantityBase;
    public long ValueMinor => Cell.Minor(QuantityBase * (UnitCostMinor ?? 0));
    public Guid? ReversedByMovementId { get; set; }
    public string CreatedBySubject { get; init; } = Cell.Actor;
}

public static class Inventory
{
    public static readonly List<Movement> Movements = [];
    public static readonly List<Lot> Lots = [];
    static readonly List<ReorderPolicy> Policies = [];
    static readonly Dictionary<(Guid, string), Guid> SerialIds = [];
    static readonly string[] Incoming = ["opening", "receipt", "completion", "sales_return"];
    static readonly string[] Adjusting = ["adjustment", "scrap", "damage", "loss", "wastage", "free_sample"];

    static decimal OnHand(Func<StockLeg, bool> where, Guid item) =>
        Movements.Where(movement => movement.ItemId == item).SelectMany(movement => movement.Legs).Where(where).Sum(leg => leg.Quantity);

    /// <summary>Where a serial is now: the position its movements leave it in, if any.</summary>
    static (Guid Warehouse, string Status)? Place(Guid item, string serial) => Movements
        .Where(movement => movement.ItemId == item && movement.Serials.Contains(serial)).SelectMany(movement => movement.Legs)
        .GroupBy(leg => (leg.Warehouse, leg.Status), leg => Math.Sign(leg.Quantity)).Where(place => place.Sum() > 0)
        .Select(place => ((Guid, string)?)place.Key).FirstOrDefault();

    /// <summary>The weighted average cost of all that came into the entity with a cost.</summary>
    public static decimal? AverageCost(Guid entity, Guid item)
    {
        var costed = Movements.Where(movement => movement.LegalEntityId == entity && movement.ItemId == item && movement.UnitCostMinor is not null
            && movement.ReversesMovementId is null && Incoming.Contains(movement.Kind)).ToList();
        var quantity = costed.Sum(movement => movement.QuantityBase);
        return quantity == 0 ? null : costed.Sum(movement => movement.QuantityBase * movement.UnitCostMinor!.Value) / quantity;
    }

    /// <summary>Posts a movement, or refuses it with the code the cell would.</summary>
    public static Movement Post(NewMovement body)
    {
        if (Movements.FirstOrDefault(movement => movement.MovementId == body.MovementId) is { } known) return known;
        var item = Cell.Need(Masters.ItemOf(body.ItemId), "inventory_item_unknown");
        Cell.Check(item.State == "active", "inventory_item_inactive");
        var warehouse = Cell.Need(Masters.WarehouseOf(body.WarehouseId), "inventory_warehouse_unknown");
        var entity = Masters.EntityOf(warehouse);
        var status = body.Status ?? "available";
        Cell.Check(body.Quantity > 0 || body.Quantity < 0 && body.Kind == "adjustment", "inventory_quantity_invalid");
        Cell.Check(!Adjusting.Contains(body.Kind) || !string.IsNullOrWhiteSpace(body.Reason), "inventory_reason_required");
        Cell.Check(body.ToWarehouseId is not { } to || Masters.WarehouseOf(to) is { } target && Masters.EntityOf(target) == entity, "inventory_transfer_crosses_entity");
        Cell.Check(body.Kind != "release" || body.ToStatus is "available" or "quarantined" or "on_hold" or "rejected", "inventory_status_invalid");
        Cell.Check(item.TrackingMode != "lot" || !string.IsNullOrWhiteSpace(body.LotCode), "inventory_lot_required");
        var incoming = Incoming.Contains(body.Kind) || body.Kind == "adjustment" && body.Quantity > 0;
        var lot = item.TrackingMode == "none" || string.IsNullOrWhiteSpace(body.LotCode) ? null
            : Lots.FirstOrDefault(known => known.ItemId == item.ItemId && known.LotCode == body.LotCode.Trim())
                ?? (incoming ? new Lot(Guid.NewGuid(), item.ItemId, item.ItemCode, body.LotCode.Trim(), Cell.Now) : throw new Refusal(422, "inventory_lot_unknown"));
        var quantity = Math.Abs(body.Quantity);
        List<StockLeg> legs = body.Kind switch
        {
            "transfer" => [new(warehouse.WarehouseId, status, lot?.LotId, -quantity), new(body.ToWarehouseId ?? warehouse.WarehouseId, status, lot?.LotId, quantity)],
            "release" => [new(warehouse.WarehouseId, status, lot?.LotId, -quantity), new(warehouse.WarehouseId, body.ToStatus!, lot?.LotId, quantity)],
            _ => [new(warehouse.WarehouseId, status, lot?.LotId, incoming ? quantity : -quantity)],
        };
        var serials = body.Serials?.Select(serial => serial.Trim()).ToList() ?? [];
        if (item.TrackingMode == "serial")
        {
            // Serials left out of a receipt are numbered here, as the cell generates them.
            if (serials.Count == 0 && incoming)
                serials = Enumerable.Range(1, (int)quantity).Select(n => $"{item.ItemCode}-{Movements.Count + 1:D4}-{n:D3}").ToList();
            Cell.Check(serials.Count > 0, "inventory_serial_required");
            Cell.Check(serials.Count == quantity && serials.Distinct().Count() == serials.Count, "inventory_serial_count_mismatch");
            Cell.Check(!incoming || serials.All(serial => Place(item.ItemId, serial) is null), "inventory_serial_duplicate");
            Cell.Check(incoming || serials.All(serial => Place(item.ItemId, serial) == (warehouse.WarehouseId, status)), "inventory_serial_not_here");
        }
        Stocked(item.ItemId, legs);
        if (lot is not null && !Lots.Contains(lot)) Lots.Add(lot);
        var movement = new Movement(body.MovementId, Movements.Count + 1, body.Kind, body.BusinessDate ?? Cell.Today, entity, item.ItemId,
            warehouse.WarehouseId, body.ToWarehouseId, status, body.ToStatus, lot?.LotId, quantity, body.UqcCode ?? item.UqcCode,
            incoming && body.UnitCostMinor is { } cost ? cost : AverageCost(entity, item.ItemId), body.SourceKind ?? "manual", body.SourceReference,
            body.Reason, null, serials, legs);
        Movements.Add(movement);
        return movement;
    }

    /// <summary>Refuses legs that would take a position below zero.</summary>
    static void Stocked(Guid item, List<StockLeg> legs) => Cell.Check(legs.All(leg => leg.Quantity >= 0
        || OnHand(other => other.Warehouse == leg.Warehouse && other.Status == leg.Status && other.Lot == leg.Lot, item) + leg.Quantity >= 0),
        "inventory_insufficient_stock");

    /// <summary>Undoes a movement with one that takes each of its legs back.</summary>
    public static Movement Reverse(Guid id, string? reason, string sourceKind = "manual")
    {
        var original = Cell.Need(Movements.FirstOrDefault(movement => movement.MovementId == id), "inventory_movement_unknown");
        Cell.Check(original.ReversedByMovementId is null && original.ReversesMovementId is null, "inventory_already_reversed", 409);
        var legs = original.Legs.Select(leg => leg with { Quantity = -leg.Quantity }).ToList();
        Stocked(original.ItemId, legs);
        var reversal = original with
        {
            MovementId = Guid.NewGuid(), Seq = Movements.Count + 1, Kind = "reversal", BusinessDate = Cell.Today, SourceKind = sourceKind,
            SourceReference = null, Reason = reason, ReversesMovementId = original.MovementId, Legs = legs, CreatedAt = Cell.Now, CreatedBySubject = Cell.Actor,
        };
        original.ReversedByMovementId = reversal.MovementId;
        Movements.Add(reversal);
        return reversal;
    }

    /// <summary>Takes back every movement posted since the mark: the gate's undo of a refused request.</summary>
    public static void Undo(int mark)
    {
        foreach (var undone in Movements.Skip(mark).Where(movement => movement.ReversesMovementId is not null))
            Movements.First(movement => movement.MovementId == undone.ReversesMovementId).ReversedByMovementId = null;
        Movements.RemoveRange(mark, Movements.Count - mark);
    }

    public static void Map(WebApplication app)
    {
        var inventory = app.MapGroup("/api/v1/inventory");
        inventory.MapGet("/summary", (Guid legalEntityId) =>
        {
            var items = Masters.Items.Select(item =>
            {
                var legs = Movements.Where(movement => movement.LegalEntityId == legalEntityId && movement.ItemId == item.ItemId)
                    .SelectMany(movement => movement.Legs).ToList();
                decimal In(string status) => legs.Where(leg => leg.Status == status).Sum(leg => leg.Quantity);
                var onHand = legs.Sum(leg => leg.Quantity);
                var average = AverageCost(legalEntityId, item.ItemId);
                var reorder = Policies.LastOrDefault(policy => policy.LegalEntityId == legalEntityId && policy.ItemId == item.ItemId && policy.ValidTo is null);
                return new
                {
                    itemId = item.ItemId, itemCode = item.ItemCode, name = item.Name, categoryKey = item.CategoryKey, trackingMode = item.TrackingMode,
                    uqcCode = item.UqcCode, onHand, available = In("available"), quarantined = In("quarantined"), onHold = In("on_hold"),
                    rejected = In("rejected"), valueMinor = Cell.Minor(onHand * (average ?? 0)), averageCostMinor = average,
                    reorderLevel = reorder?.ReorderLevel, belowReorder = reorder is not null && In("available") < reorder.ReorderLevel,
                    warehouseCount = legs.GroupBy(leg => leg.Warehouse).Count(group => group.Sum(leg => leg.Quantity) != 0),
                    lastMovementAt = Movements.LastOrDefault(movement => movement.LegalEntityId == legalEntityId && movement.ItemId == item.ItemId)?.CreatedAt,
                };
            }).ToList();
            return new
            {
                legalEntityId, totalValueMinor = items.Sum(item => item.valueMinor), itemsInStock = items.Count(item => item.onHand > 0),
                belowReorder = items.Count(item => item.belowReorder), withQuarantine = items.Count(item => item.quarantined > 0), items,
            };
        });
        inventory.MapGet("/locations", (Guid legalEntityId, Guid? itemId) => Movements
            .Where(movement => movement.LegalEntityId == legalEntityId && (itemId is null || movement.ItemId == itemId))
            .SelectMany(movement => movement.Legs.Select(leg => (movement, leg)))
            .GroupBy(pair => (pair.leg.Warehouse, pair.movement.ItemId, pair.leg.Status, pair.leg.Lot))
            .Where(group => group.Sum(pair => pair.leg.Quantity) != 0)
            .Select(group =>
            {
                var warehouse = Masters.WarehouseOf(group.Key.Warehouse)!;
                var item = Masters.ItemOf(group.Key.ItemId)!;
                return new
                {
                    warehouseId = warehouse.WarehouseId, warehouseCode = warehouse.WarehouseCode, warehouseName = warehouse.Name, siteId = warehouse.SiteId,
                    legalEntityId, itemId = item.ItemId, itemCode = item.ItemCode, itemName = item.Name, trackingMode = item.TrackingMode, uqcCode = item.UqcCode,
                    status = group.Key.Status, lotId = group.Key.Lot, lotCode = Lots.FirstOrDefault(lot => lot.LotId == group.Key.Lot)?.LotCode,
                    onHand = group.Sum(pair => pair.leg.Quantity), lastMovementId = (Guid?)group.Last().movement.MovementId,
                };
            }));
        inventory.MapGet("/movements", (int? limit, Guid? legalEntityId, Guid? itemId, Guid? warehouseId, string? kind, string? cursor) =>
        {
            var (movements, next) = Cell.Page(Movements.Where(movement => (legalEntityId is null || movement.LegalEntityId == legalEntityId)
                    && (itemId is null || movement.ItemId == itemId) && (kind is null || movement.Kind == kind)
                    && (warehouseId is null || movement.WarehouseId == warehouseId || movement.ToWarehouseId == warehouseId))
                .OrderByDescending(movement => movement.Seq), limit ?? 50, cursor, movement => movement.MovementId);
            return new { movements, nextCursor = next };
        });
        inventory.MapGet("/movements/{id:guid}", (Guid id) => Cell.Need(Movements.FirstOrDefault(movement => movement.MovementId == id), "inventory_movement_unknown"));
        inventory.MapPost("/movements", (NewMovement body) => new { Post(body).MovementId });
        inventory.MapPost("/movements/{id:guid}/reverse", (Guid id, Reasoned body) =>
        {
            Cell.Check(!string.IsNullOrWhiteSpace(body.Reason), "inventory_reason_required");
            return new { Reverse(id, body.Reason).MovementId };
        });
        inventory.MapGet("/lots", (Guid itemId) => Lots.Where(lot => lot.ItemId == itemId));
        inventory.MapGet("/serials", (Guid itemId, string? search) =>
        {
            var item = Masters.ItemOf(itemId);
            return Movements.Where(movement => movement.ItemId == itemId).SelectMany(movement => movement.Serials.Select(serial => (serial, movement)))
                .GroupBy(pair => pair.serial).Where(group => search is null || group.Key.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(group =>
                {
                    var place = Place(itemId, group.Key);
                    var last = group.Last().movement;
                    return new
                    {
                        serialUnitId = SerialIds.TryGetValue((itemId, group.Key), out var unit) ? unit : SerialIds[(itemId, group.Key)] = Guid.NewGuid(),
                        itemId, itemCode = item?.ItemCode, serial = group.Key, lotId = last.LotId, lotCode = last.LotCode,
                        warehouseId = place?.Warehouse, warehouseCode = place is { } here ? Masters.WarehouseOf(here.Warehouse)?.WarehouseCode : null,
                        status = place?.Status ?? "out", lastMovementId = (Guid?)last.MovementId,
                    };
                });
        });
        inventory.MapGet("/reorder-levels", (Guid legalEntityId) => Policies.Where(policy => policy.LegalEntityId == legalEntityId));
        inventory.MapPost("/reorder-levels", (NewReorderLevel body) =>
        {
            var item = Cell.Need(Masters.ItemOf(body.ItemId), "inventory_item_unknown");
            Cell.Check(body.ReorderLevel >= 0, "inventory_quantity_invalid");
            foreach (var open in Policies.Where(policy => policy.LegalEntityId == body.LegalEntityId && policy.ItemId == item.ItemId && policy.ValidTo is null))
                open.ValidTo = Cell.Today;
            var policy = new ReorderPolicy(Guid.NewGuid(), body.LegalEntityId, item.ItemId, item.ItemCode, body.ReorderLevel, Cell.Today);
            Policies.Add(policy);
            return new { policy.PolicyId };
        });
    }

    public sealed record NewMovement(Guid MovementId, string Kind, Guid WarehouseId, Guid ItemId, decimal Quantity, string? UqcCode = null,
        decimal? UnitCostMinor = null, string? LotCode = null, List<string>? Serials = null, string? Status = null, string? ToStatus = null,
        Guid? ToWarehouseId = null, DateOnly? BusinessDate = null, string? SourceKind = null, string? SourceReference = null, string? Reason = null);
    public sealed record Reasoned(string? Reason);
    sealed record NewReorderLevel(Guid LegalEntityId, Guid ItemId, decimal ReorderLevel);
}
