/*
 * Builds register rows lot by lot and checks RegisterInsights.Summarise on them. The checks cover
 * totals, acceptance and reject rates, grade and state shares, supplier order, the capacity
 * histogram, and which lots are flagged.
 */
using Dalvodor.Windows.ClientGate.Register;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Register;

/// <summary>The overview's summary of the register: its shares and its lot alerts.</summary>
public sealed class RegisterInsightsTests
{
    /// <summary>
    /// In each lot the first rejected indices are reject and quarantined. The rest alternate A and
    /// B by even or odd index, and every third of them is allocated with a match group.
    /// </summary>
    private static IEnumerable<CellUnitRow> Lot(string lot, string supplier, int cells, int rejected) =>
        Enumerable.Range(0, cells).Select(index => new CellUnitRow
        {
            RowNumber = index + 1,
            Serial = $"{lot}-{index}",
            SupplierCode = supplier,
            MaterialLot = lot,
            Chemistry = "LFP",
            FormFactor = "21700",
            ReceivedOn = new DateOnly(2026, 9, 1),
            OpenCircuitVolts = 3.3m,
            InternalResistanceMilliOhms = 15m,
            CapacityMilliampHours = 3900 + index,
            SelfDischargeMillivoltsPerDay = 0.1m,
            Grade = index < rejected ? "reject" : index % 2 == 0 ? "A" : "B",
            State = index < rejected ? "quarantined" : index % 3 == 0 ? "allocated" : "graded",
            Location = "WH-RM",
            MatchGroup = index >= rejected && index % 3 == 0 ? "MG-00001" : string.Empty,
        });

    [Fact]
    public void SharesCountEveryGradeAndStateAndOnlyLotsOfFortyRejectingAboveTwentyTwoPercentAreFlagged()
    {
        // 100 cells: lot L1 rejects 10 of 40 (flagged), L2 exactly 11 of 50 (not above), L3 all 10 (too small).
        var rows = Lot("L1", "S1", 40, 10).Concat(Lot("L2", "S2", 50, 11)).Concat(Lot("L3", "S2", 10, 10)).ToList();

        var summary = RegisterInsights.Summarise(rows);

        Assert.Equal(100, summary.TotalCells);
        // 31 rejects in 100 cells leave 69 accepted.
        Assert.Equal(0.69, summary.AcceptanceRate, 6);
        Assert.Equal(0.31, summary.FleetRejectRate, 6);
        // C is listed with a zero share even though no row carries it.
        Assert.Equal(["A", "B", "C", "reject"], summary.GradeMix.Select(share => share.Grade));
        Assert.Equal([0, 0.31], summary.GradeMix.Where(share => share.Grade is "C" or "reject").Select(share => share.Fraction));
        Assert.Equal(31, summary.Quarantined);
        // ReadyToMatch must equal the count of rows in the graded state.
        Assert.Equal(summary.ReadyToMatch, summary.StateFlow.Single(share => share.State == "graded").Count);
        // Only quarantined and scrapped states are marked as exceptions.
        Assert.All(summary.StateFlow, share => Assert.Equal(share.State is "quarantined" or "scrapped", share.IsException));
        // S2, with 21 rejects in 60 cells, comes before S1 with 10 in 40.
        Assert.Equal(["S2", "S1"], summary.SupplierQuality.Select(supplier => supplier.Supplier));
        Assert.Equal(100, summary.CapacityHistogram.Sum(bucket => bucket.Count));
        var alert = Assert.Single(summary.LotsNeedingAttention);
        // The one alert carries the lot, its supplier, its size and its reject rate of 10 / 40.
        Assert.Equal(("L1", "S1", 40, 0.25), (alert.MaterialLot, alert.Supplier, alert.Cells, alert.RejectRate));
    }
}
