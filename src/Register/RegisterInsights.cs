namespace Dalvodor.Windows.ClientGate.Register;

/// <summary>
/// The overview's projection of the register: the counts and shares of its rows, drawn
/// by the overview's tiles and charts.
/// </summary>
public static class RegisterInsights
{
    /// <summary>The grades in the order the grade mix draws them; a grade with no cells keeps its place.</summary>
    private static readonly string[] Grades = ["A", "B", "C", "reject"];

    /// <summary>The life of a row, then the states it exits to.</summary>
    private static readonly (string State, bool IsException)[] States =
    [
        ("graded", false),
        ("allocated", false),
        ("assembled", false),
        ("quarantined", true),
        ("scrapped", true),
    ];

    /// <summary>A lot needs attention from this many cells, rejecting above <see cref="AlertRejectRate"/>.</summary>
    private const int AlertMinimumCells = 40;

    private const double AlertRejectRate = 0.22;

    /// <summary>The alert list shows the worst lots only.</summary>
    private const int AlertsShown = 5;

    private const int HistogramBuckets = 20;

    /// <summary>Summarises the register for the overview.</summary>
    public static RegisterSummary Summarise(IReadOnlyList<CellUnitRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var total = rows.Count;
        var rejected = rows.Count(IsReject);
        // An empty register has no shares: every fraction is zero rather than a division by zero.
        double Share(int count) => total == 0 ? 0d : (double)count / total;
        int InState(string state) => rows.Count(row => row.State == state);
        GradeShare GradeOf(string grade)
        {
            var count = rows.Count(row => row.Grade == grade);
            return new GradeShare(grade, count, Share(count));
        }
        StateShare StateOf(string state, bool isException)
        {
            var count = InState(state);
            return new StateShare(state, count, Share(count), isException);
        }

        var capacities = rows.Select(row => row.CapacityMilliampHours).Order().ToArray();

        return new RegisterSummary(
            TotalCells: total,
            ReadyToMatch: rows.Count(row => !IsReject(row) && row.MatchGroup.Length == 0 && row.State == "graded"),
            Quarantined: InState("quarantined"),
            Allocated: InState("allocated"),
            Scrapped: InState("scrapped"),
            AcceptanceRate: Share(total - rejected),
            FleetRejectRate: Share(rejected),
            MedianCapacityMilliampHours: Percentile(capacities, 0.5),
            CapacitySpreadMilliampHours: Percentile(capacities, 0.9) - Percentile(capacities, 0.1),
            GradeMix: [.. Grades.Select(GradeOf)],
            StateFlow: [.. States.Select(entry => StateOf(entry.State, entry.IsException))],
            SupplierQuality: [.. rows.GroupBy(row => row.SupplierCode)
                .Select(group => new SupplierQuality(group.Key, group.Count(), group.Count(IsReject)))
                .OrderByDescending(supplier => supplier.RejectRate)
                .ThenBy(supplier => supplier.Supplier, StringComparer.Ordinal)],
            CapacityHistogram: Histogram(capacities),
            AcceptanceTrend: [.. rows.GroupBy(row => row.ReceivedOn.DayNumber / 7)
                .OrderBy(week => week.Key)
                .Select(week => (double)week.Count(row => !IsReject(row)) / week.Count())],
            LotsNeedingAttention: [.. rows.GroupBy(row => row.MaterialLot)
                .Select(lot => (Lot: lot, Cells: lot.Count(), Rejected: lot.Count(IsReject)))
                .Where(lot => lot.Cells >= AlertMinimumCells && (double)lot.Rejected / lot.Cells > AlertRejectRate)
                .OrderByDescending(lot => (double)lot.Rejected / lot.Cells)
                .Take(AlertsShown)
                .Select(lot => new LotAlert(
                    lot.Lot.Key,
                    lot.Lot.First().SupplierCode,
                    lot.Cells,
                    (double)lot.Rejected / lot.Cells,
                    $"{lot.Rejected:N0} of {lot.Cells:N0} cells graded reject"))]);
    }

    private static bool IsReject(CellUnitRow row) => row.Grade == "reject";

    /// <summary>The value at a share of the sorted values, nearest rank; zero for no values.</summary>
    private static int Percentile(int[] sorted, double share) =>
        sorted.Length == 0 ? 0 : sorted[(int)Math.Round(share * (sorted.Length - 1))];

    /// <summary>
    /// Equal buckets from the lowest capacity to past the highest, each lower bound inclusive and
    /// upper bound exclusive, so every cell falls in exactly one.
    /// </summary>
    private static CapacityBucket[] Histogram(int[] sorted)
    {
        if (sorted.Length == 0)
        {
            return [];
        }

        var lowest = sorted[0];
        var width = Math.Max(1, (sorted[^1] - lowest + HistogramBuckets) / HistogramBuckets);
        var counts = new int[HistogramBuckets];
        foreach (var capacity in sorted)
        {
            counts[(capacity - lowest) / width]++;
        }

        return [.. counts.Select((count, index) =>
            new CapacityBucket(lowest + index * width, lowest + (index + 1) * width, count))];
    }
}
