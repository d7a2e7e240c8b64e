namespace Dalvodor.Windows.ClientGate.Register;

/// <summary>
/// One count in the capacity histogram.
/// </summary>
/// <param name="LowerMilliampHours">Lower bound of the bucket.</param>
/// <param name="UpperMilliampHours">Upper bound of the bucket.</param>
/// <param name="Count">Cells whose rated capacity falls in this band.</param>
public sealed record CapacityBucket(int LowerMilliampHours, int UpperMilliampHours, int Count);

/// <summary>One material lot flagged in the alert list.</summary>
/// <param name="MaterialLot">Lot code.</param>
/// <param name="Supplier">Supplier that ran the lot.</param>
/// <param name="Cells">Cells the lot contributed.</param>
/// <param name="RejectRate">Lot reject rate.</param>
/// <param name="Reason">Why the lot was flagged.</param>
public sealed record LotAlert(string MaterialLot, string Supplier, int Cells, double RejectRate, string Reason);

/// <summary>
/// One entry in the state flow.
/// </summary>
/// <param name="State">State name.</param>
/// <param name="Count">Cells in this state.</param>
/// <param name="Fraction">Share of all cells.</param>
/// <param name="IsException">True for an exception entry.</param>
public sealed record StateShare(string State, int Count, double Fraction, bool IsException);

/// <summary>
/// The register summary: KPI figures, the grade mix, the state flow, the supplier quality
/// table, the capacity histogram, the acceptance trend and the lots needing attention.
/// </summary>
/// <param name="TotalCells">Cells counted.</param>
/// <param name="ReadyToMatch">Cells ready to match.</param>
/// <param name="Quarantined">Cells in quarantine.</param>
/// <param name="Allocated">Cells allocated.</param>
/// <param name="Scrapped">Cells scrapped.</param>
/// <param name="AcceptanceRate">Acceptance rate.</param>
/// <param name="FleetRejectRate">Fleet-wide reject rate.</param>
/// <param name="MedianCapacityMilliampHours">Median rated capacity, in mAh.</param>
/// <param name="CapacitySpreadMilliampHours">Rated capacity spread, in mAh.</param>
/// <param name="GradeMix">Grade mix.</param>
/// <param name="StateFlow">State flow entries.</param>
/// <param name="SupplierQuality">Supplier quality rows.</param>
/// <param name="CapacityHistogram">Capacity buckets.</param>
/// <param name="AcceptanceTrend">Acceptance rates for the trend line.</param>
/// <param name="LotsNeedingAttention">Material lots flagged for attention.</param>
public sealed record RegisterSummary(
    int TotalCells,
    int ReadyToMatch,
    int Quarantined,
    int Allocated,
    int Scrapped,
    double AcceptanceRate,
    double FleetRejectRate,
    int MedianCapacityMilliampHours,
    int CapacitySpreadMilliampHours,
    IReadOnlyList<GradeShare> GradeMix,
    IReadOnlyList<StateShare> StateFlow,
    IReadOnlyList<SupplierQuality> SupplierQuality,
    IReadOnlyList<CapacityBucket> CapacityHistogram,
    IReadOnlyList<double> AcceptanceTrend,
    IReadOnlyList<LotAlert> LotsNeedingAttention);
