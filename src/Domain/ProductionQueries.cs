namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// Reads over a tenant's production orders.
/// </summary>
public static class ProductionQueries
{
    /// <summary>
    /// Every order that still needs making — anything not yet finished — soonest to be scheduled first.
    /// </summary>
    public static IReadOnlyList<WorkOrder> Open(IReadOnlyList<WorkOrder> orders)
    {
        ArgumentNullException.ThrowIfNull(orders);

        var open = new List<WorkOrder>();
        open.AddRange(orders
            .Where(order => order.Status != WorkOrderStatus.Completed)
            .OrderBy(order => order.ScheduledFor));
        return open.AsReadOnly();
    }

    /// <summary>
    /// Open orders that are late at <paramref name="asAt"/>.
    /// A finished order is never late, whatever its date — see <see cref="WorkOrder.IsLate"/>.
    /// </summary>
    public static IReadOnlyList<WorkOrder> Late(IReadOnlyList<WorkOrder> orders, DateOnly asAt)
    {
        ArgumentNullException.ThrowIfNull(orders);

        var late = new List<WorkOrder>();
        // Open has already dropped completed orders, so IsLate is only asked about unfinished
        // ones.
        late.AddRange(Open(orders).Where(order => order.IsLate(asAt)));
        return late.AsReadOnly();
    }

    /// <summary>Units still to make across every open order.</summary>
    public static decimal OutstandingQuantity(IReadOnlyList<WorkOrder> orders)
    {
        ArgumentNullException.ThrowIfNull(orders);
        return Open(orders).Sum(order => order.Remaining);
    }

    /// <summary>
    /// The share of finished work that came off as scrap, across every completed order: good
    /// units and scrapped units both count.
    /// Zero while nothing has been finished at all, rather than the error a divide would raise.
    /// </summary>
    public static double ScrapRate(IReadOnlyList<WorkOrder> orders)
    {
        ArgumentNullException.ThrowIfNull(orders);

        // Only completed orders count; scrap on orders still in progress is left out.
        var finished = orders.Where(order => order.Status == WorkOrderStatus.Completed).ToArray();
        var good = finished.Sum(order => order.CompletedQuantity);
        var scrapped = finished.Sum(order => order.ScrappedQuantity);
        // The division is done in decimal and cast to double only at the end. For example, 90 good
        // and 10 scrapped give 10 / 100 = 0.1.
        return good + scrapped == 0 ? 0 : (double)(scrapped / (good + scrapped));
    }
}
