namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// A batch to make. Progress is derived from the recorded quantities rather
/// than stored.
/// </summary>
public sealed record WorkOrder(
    string Number,
    string ProductItemCode,
    string BomRevision,
    decimal PlannedQuantity,
    decimal CompletedQuantity,
    decimal ScrappedQuantity,
    DateOnly ScheduledFor,
    DateOnly? StartedOn,
    DateOnly? CompletedOn,
    WorkOrderStatus Status,
    string Line,
    string Supervisor,
    string? HoldReason)
{
    /// <summary>Fraction of the plan actually finished, capped at one.</summary>
    public double Progress => PlannedQuantity == decimal.Zero
        ? 0
        : Math.Clamp((double)(CompletedQuantity / PlannedQuantity), 0, 1);

    /// <summary>
    /// Over-production yields zero, not a negative: planned 100, completed 120 gives 0. Scrap is
    /// not counted against the plan.
    /// </summary>
    public decimal Remaining => Math.Max(decimal.Zero, PlannedQuantity - CompletedQuantity);

    /// <summary>Share of everything made that was written off rather than shipped.</summary>
    public double ScrapRate => CompletedQuantity + ScrappedQuantity == decimal.Zero
        ? 0
        : (double)(ScrappedQuantity / (CompletedQuantity + ScrappedQuantity));

    /// <summary>
    /// Any status but Completed counts, on-hold included; the scheduled day itself is not late.
    /// </summary>
    public bool IsLate(DateOnly asAt) => Status != WorkOrderStatus.Completed && ScheduledFor < asAt;
}
