namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>What the balance has been doing, as points for a sparkline.</summary>
public static class StockHistory
{
    /// <summary>
    /// Weekly balances over the last <paramref name="weeks"/> weeks, ending on <paramref name="asAt"/>'s
    /// week. A week with no movements repeats the balance before it; that is the same answer rather
    /// than a blank, because nothing happened in it.
    /// </summary>
    public static IReadOnlyList<double> Weekly(
        decimal onHand,
        IEnumerable<(DateOnly Date, decimal Quantity)> movements,
        DateOnly asAt,
        int weeks = 12)
    {
        ArgumentNullException.ThrowIfNull(movements);
        var all = movements.ToArray();
        var points = new double[weeks];
        for (var back = 0; back < weeks; back++)
        {
            // The last point falls on asAt and each earlier one is seven days before it. With
            // weeks at 12, the first point is 77 days back. Zero weeks gives an empty list, and a
            // negative count fails when the array is made.
            var weekEnd = asAt.AddDays(-7 * (weeks - 1 - back));
            // This works backwards from the current balance: the balance at a week's end is onHand
            // less everything dated after that day. Movements older than the first week's end
            // therefore never change any point.
            var since = all.Where(movement => movement.Date > weekEnd).Sum(movement => movement.Quantity);
            points[back] = (double)(onHand - since);
        }
        return points;
    }

    /// <summary>What moved in the last <paramref name="days"/> days; positive is stock in, negative is out.</summary>
    public static decimal NetSince(IEnumerable<(DateOnly Date, decimal Quantity)> movements, DateOnly asAt, int days = 30)
    {
        ArgumentNullException.ThrowIfNull(movements);
        // The test is strictly later than the cut-off, so with days at 30 the window runs from
        // asAt less 29 days through asAt.
        var since = asAt.AddDays(-days);
        return movements.Where(movement => movement.Date > since).Sum(movement => movement.Quantity);
    }
}
