using Dalvodor.Windows.ClientGate.Domain;

namespace Dalvodor.Windows.ClientGate.Register;

/// <summary>
/// The generated cell register of the sample tenant: 21700 cells received lot by lot over the
/// half year up to <see cref="TenantSampleData.AsAt"/>, measured, graded and followed into match
/// groups. The same seed and row count always give the same rows.
/// </summary>
public static class SampleRegister
{
    /// <summary>The register sizes the operator can ask for.</summary>
    public static IReadOnlyList<int> OfferedRowCounts { get; } = [1_000, 10_000, 100_000];

    /// <summary>Cells of one match group, one 16S pack.</summary>
    private const int GroupSize = 16;

    private const int NominalMilliampHours = 4000;

    /// <summary>The suppliers, the chemistry each ships and the worst share of faulty cells in one of its ordinary lots.</summary>
    private static readonly (string Code, string Chemistry, int FaultPercent)[] Suppliers =
    [
        ("EV-01", "LFP", 4),
        ("CT-02", "LFP", 3),
        ("HG-03", "NMC", 8),
        ("TK-12", "NMC", 6),
        ("SR-07", "LFP", 10),
    ];

    /// <summary>Generates <paramref name="rowCount"/> rows, numbered from one, in the order they were received.</summary>
    public static IReadOnlyList<CellUnitRow> Generate(int rowCount, ulong seed = 20260904)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(rowCount);
        var random = new DeterministicRandom(seed);
        var rows = new CellUnitRow[rowCount];
        var lotNumber = 0;
        var groupNumber = 0;

        for (var lotStart = 0; lotStart < rowCount; )
        {
            lotNumber++;
            var supplier = random.Pick(Suppliers);
            var lfp = supplier.Chemistry == "LFP";
            // The oldest lot arrived 180 days before the reference date and the newest on it.
            var receivedOn = TenantSampleData.AsAt.AddDays(-(int)(180L * (rowCount - lotStart) / rowCount));
            var lot = $"{supplier.Code[..2]}-{receivedOn:yyMM}-{lotNumber:D3}";
            var lotCapacity = random.Next(3950, 4051);
            // One lot in ten is a bad run, whose faulty cells drive the lot alerts.
            var faultPercent = random.Next(10) == 0 ? random.Next(24, 42) : random.Next(0, supplier.FaultPercent + 1);
            var lotEnd = Math.Min(rowCount, lotStart + random.Next(60, 401));
            var inGroup = GroupSize;

            for (var index = lotStart; index < lotEnd; index++)
            {
                var faulty = random.Next(100) < faultPercent;
                var capacity = lotCapacity + random.Next(-90, 91);
                var selfDischarge = faulty ? random.NextDecimal(0.300m, 1.200m, 3) : random.NextDecimal(0.020m, 0.200m, 3);
                var grade = selfDischarge > 0.250m || capacity < 3880 ? "reject"
                    : capacity >= NominalMilliampHours - 10 ? "A"
                    : capacity >= NominalMilliampHours - 60 ? "B"
                    : "C";

                // A rejected cell is held for a disposition or scrapped; an accepted one waits
                // graded, or is allocated to a match group and then built into a pack.
                var draw = random.Next(100);
                var state = grade == "reject"
                    ? draw < 50 ? "quarantined" : "scrapped"
                    : draw < 35 ? "graded" : draw < 55 ? "allocated" : "assembled";

                var matchGroup = string.Empty;
                if (state is "allocated" or "assembled")
                {
                    // A group is filled from one lot, sixteen cells at a time.
                    if (inGroup == GroupSize)
                    {
                        groupNumber++;
                        inGroup = 0;
                    }
                    inGroup++;
                    matchGroup = $"MG-{groupNumber:D5}";
                }

                rows[index] = new CellUnitRow
                {
                    RowNumber = index + 1,
                    Serial = $"{receivedOn:yyMMdd}-{index + 1:D7}",
                    SupplierCode = supplier.Code,
                    MaterialLot = lot,
                    Chemistry = supplier.Chemistry,
                    FormFactor = "21700",
                    ReceivedOn = receivedOn,
                    OpenCircuitVolts = lfp ? random.NextDecimal(3.280m, 3.340m, 3) : random.NextDecimal(3.560m, 3.640m, 3),
                    InternalResistanceMilliOhms = lfp ? random.NextDecimal(14.00m, 19.00m, 2) : random.NextDecimal(11.00m, 16.00m, 2),
                    CapacityMilliampHours = capacity,
                    SelfDischargeMillivoltsPerDay = selfDischarge,
                    Grade = grade,
                    State = state,
                    Location = state switch
                    {
                        "quarantined" => $"WH-QA/H{random.Next(1, 7):D2}",
                        "scrapped" => "SCRAP",
                        "assembled" => $"WH-WIP/LINE-{random.Next(1, 4)}",
                        _ => $"WH-RM/R{random.Next(1, 13):D2}-B{random.Next(1, 41):D2}",
                    },
                    MatchGroup = matchGroup,
                };
            }

            lotStart = lotEnd;
        }

        return rows;
    }
}
