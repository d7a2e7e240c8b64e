namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// What one tenant's file contributed.
/// </summary>
/// <param name="AsAt">The date the terminal's UI shows by
/// default.</param>
/// <param name="Items">Catalogue entries.</param>
/// <param name="Warehouses">Warehouses.</param>
/// <param name="Parties">Customers, suppliers and
/// couriers.</param>
/// <param name="StockBalances">Stock by item and warehouse.</param>
/// <param name="StockMovements">Stock history.</param>
/// <param name="Invoices">Sales records.</param>
/// <param name="WorkOrders">Production jobs.</param>
/// <param name="Documents">Files attached to the records.</param>
public sealed record TenantSnapshot(
    DateOnly AsAt,
    IReadOnlyList<Item> Items,
    IReadOnlyList<Warehouse> Warehouses,
    IReadOnlyList<Party> Parties,
    IReadOnlyList<StockBalance> StockBalances,
    IReadOnlyList<StockMovement> StockMovements,
    IReadOnlyList<SalesInvoice> Invoices,
    IReadOnlyList<WorkOrder> WorkOrders,
    IReadOnlyList<TenantDocument> Documents);
