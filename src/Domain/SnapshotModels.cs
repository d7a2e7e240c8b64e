namespace Dalvodor.Windows.ClientGate.Domain;

// The rows of the sample tenant snapshot (TenantSnapshot, built by TenantSampleData). Money is in
// rupees, quantities in the item's unit.

/// <summary>A catalogue entry with its costing and the line a purchase is due at.</summary>
public sealed record Item(
    string Code,
    string Name,
    ItemCategory Category,
    string Uom,
    string HsnCode,
    decimal StandardCost,
    decimal SellingPrice,
    decimal ReorderLevel);

/// <summary>A store, by code.</summary>
public sealed record Warehouse(string Code, string Name);

/// <summary>A customer or supplier; the first two GSTIN characters are its state code.</summary>
public sealed record Party(string Code, string Name, PartyKind Kind, string Gstin, string City, string State);

/// <summary>How much of one item sits in one warehouse, and its cost value.</summary>
public sealed record StockBalance(string ItemCode, string WarehouseCode, decimal Quantity, decimal Value);

/// <summary>One stock movement; outward kinds carry a negative quantity, the value stays positive.</summary>
public sealed record StockMovement(
    DateOnly Date,
    string ItemCode,
    string WarehouseCode,
    MovementKind Kind,
    decimal Quantity,
    decimal Value,
    string Reference);

/// <summary>One line of a sample invoice; the tax is <see cref="TaxPercent"/> of the taxable value.</summary>
public sealed record SalesInvoiceLine(
    int LineNumber,
    string ItemCode,
    string Description,
    string HsnCode,
    decimal Quantity,
    string Uom,
    decimal UnitPrice,
    decimal TaxPercent)
{
    public decimal Taxable => decimal.Round(Quantity * UnitPrice, 2);

    public decimal Tax => decimal.Round(Taxable * TaxPercent / 100m, 2);

    public decimal Total => Taxable + Tax;
}
