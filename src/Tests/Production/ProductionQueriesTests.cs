/*
 * Checks the production screen's figures over a set of work orders: which are open and late, how
 * much is left to build, and the scrap rate. It also checks each order's progress and remainder
 * against its plan.
 */
using Dalvodor.Windows.ClientGate.Domain;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Production;

/// <summary>The figures the production screen shows over its work orders: what is open, late, left to build and scrapped.</summary>
public sealed class ProductionQueriesTests
{
    private static readonly DateOnly AsAt = new(2026, 3, 10);

    /// <summary>
    /// The due date is AsAt shifted by dueIn days, so a negative value puts the order in the past.
    /// </summary>
    private static WorkOrder Order(string number, WorkOrderStatus status, int dueIn, decimal planned = 10, decimal completed = 0, decimal scrapped = 0) =>
        new(number, "BP-48V", "rev A", planned, completed, scrapped, AsAt.AddDays(dueIn), null, null, status, "Line 1", "Asha", null);

    [Fact]
    public void TheTilesCountOpenLateOutstandingAndScrapByStatus()
    {
        WorkOrder[] orders =
        [
            Order("WO-1", WorkOrderStatus.Completed, -9, planned: 10, completed: 9, scrapped: 1),
            Order("WO-2", WorkOrderStatus.Held, -3, planned: 10, completed: 4),
            Order("WO-3", WorkOrderStatus.Planned, 0, planned: 20),
            Order("WO-4", WorkOrderStatus.InProgress, -5, planned: 10, completed: 12, scrapped: 5),
            Order("WO-5", WorkOrderStatus.Completed, -20, planned: 10, completed: 10, scrapped: 10),
        ];

        // Completed orders drop out and the rest come back in due-date order: WO-4 at minus five
        // days, WO-2 at minus three, WO-3 due today.
        Assert.Equal(["WO-4", "WO-2", "WO-3"], ProductionQueries.Open(orders).Select(order => order.Number));
        // WO-3, due on the as-at day itself, does not count as late.
        Assert.Equal(["WO-4", "WO-2"], ProductionQueries.Late(orders, AsAt).Select(order => order.Number));
        // WO-2 leaves 6 and WO-3 leaves 20, while WO-4, over-built at 12 of 10, leaves 0, giving
        // 26.
        Assert.Equal(26m, ProductionQueries.OutstandingQuantity(orders));
        // Only completed orders count: scrap of 1 + 10 over completed plus scrapped, 19 + 11 = 30.
        Assert.Equal(11.0 / 30, ProductionQueries.ScrapRate(orders), 6);
        // With no completed order left, the rate is 0 rather than a division by zero.
        Assert.Equal(0, ProductionQueries.ScrapRate(orders.Where(order => order.Status != WorkOrderStatus.Completed).ToArray()));
    }

    /// <summary>
    /// Progress stops at 1 and remaining at 0 when completion passes the plan, and a zero plan
    /// gives 0 progress.
    /// </summary>
    [Theory]
    [InlineData(100, 40, 0.4, 60)]
    [InlineData(100, 120, 1.0, 0)]
    [InlineData(0, 0, 0.0, 0)]
    public void ProgressAndWhatIsLeftStayWithinThePlan(int planned, int completed, double progress, int remaining)
    {
        var order = Order("WO-1", WorkOrderStatus.InProgress, 1, planned, completed);

        Assert.Equal((progress, (decimal)remaining), (order.Progress, order.Remaining));
    }
}
