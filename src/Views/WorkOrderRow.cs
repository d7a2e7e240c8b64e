namespace Dalvodor.Windows.ClientGate.Views;

using System.Globalization;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// One work order as the board draws it — the status, the product's name
/// and the schedule already worked out into the words and colours the
/// panel shows, so the view has nothing to do but lay them out.
/// </summary>
public sealed class WorkOrderRow
{
    /// <summary>
    /// Only the name is read, and it is read on every get of ProductName rather than copied here.
    /// </summary>
    private readonly Item product;
    /// <summary>
    /// Every lateness figure on this row (IsLate, DaysLate, Urgency, ScheduledLabel) is judged
    /// against this one fixed day, not today. A row built on one day keeps that day's view until it
    /// is built again. For example, an order due 03 Mar seen as at 07 Mar is 4 days late and reads
    /// "03 Mar  +4d".
    /// </summary>
    private readonly DateOnly asAt;

    /// <summary>
    /// Builds the board's view of one order, the product's name and the
    /// colour the schedule column is dressed in.
    /// </summary>
    /// <param name="order">The order this row shows.</param>
    /// <param name="product">The item the order builds.</param>
    /// <param name="asAt">The day lateness is judged against.</param>
    /// <param name="scheduleBrush">The colour of the schedule column.</param>
    public WorkOrderRow(WorkOrder order, Item product, DateOnly asAt, Brush scheduleBrush)
    {
        this.product = product;
        this.asAt = asAt;

        // Nothing is cached from the order: each label is worked out afresh from it on every read,
        // so the labels always agree with one another.
        Order = order;
        // The brush comes in as given and is not derived from IsLate here, so the caller decides
        // how a late schedule is coloured.
        ScheduleBrush = scheduleBrush;
    }

    /// <summary>
    /// Whose row this is.
    /// </summary>
    public WorkOrder Order { get; }

    /// <summary>
    /// The item being built.
    /// </summary>
    public string ProductName => product.Name;

    /// <summary>
    /// The lifecycle state, as a reader asks after one.
    /// </summary>
    public string StatusLabel => Order.Status switch
    {
        WorkOrderStatus.Planned => "planned",
        WorkOrderStatus.InProgress => "in progress",
        WorkOrderStatus.Held => "held",
        _ => "completed",
    };

    /// <summary>
    /// Where in its life the order is, in the words the board groups by.
    /// </summary>
    public string StageLabel => Order.Status switch
    {
        WorkOrderStatus.Held => "Held",
        WorkOrderStatus.InProgress => "In progress",
        WorkOrderStatus.Planned => "Planned",
        _ => "Completed",
    };

    /// <summary>
    /// Where the order sits on the board, most demanding first — a held
    /// line above one that is overdue, above one on the floor, above one
    /// waiting.
    /// </summary>
    public int Urgency => Order.Status switch
    {
        WorkOrderStatus.Held => 0,
        WorkOrderStatus.Completed => 4,
        _ => IsLate ? 1 : Order.Status == WorkOrderStatus.InProgress ? 2 : 3,
    };

    /// <summary>
    /// Whether the order counts as late on the day the row was built for.
    /// </summary>
    public bool IsLate => Order.IsLate(asAt);

    /// <summary>
    /// How many days the order is after being due.
    /// </summary>
    public int DaysLate => IsLate ? asAt.DayNumber - Order.ScheduledFor.DayNumber : 0;

    /// <summary>
    /// The day the order is due, with the days overdue when it is late.
    /// </summary>
    public string ScheduledLabel => IsLate
        ? string.Create(
            CultureInfo.CurrentCulture,
            $"{Order.ScheduledFor:dd MMM}  +{DaysLate}d")
        : Order.ScheduledFor.ToString("dd MMM yy", CultureInfo.CurrentCulture);

    /// <summary>
    /// The colour the schedule column is dressed in.
    /// </summary>
    public Brush ScheduleBrush { get; }

    /// <summary>
    /// The revision, the line and who signed for it.
    /// </summary>
    public string JobLine => string.Create(
        CultureInfo.CurrentCulture,
        $"  ·  {Order.BomRevision}  ·  {Order.Line}  ·  {Order.Supervisor}");

    /// <summary>
    /// How far the run has got.
    /// </summary>
    public string ProgressLabel => string.Create(
        CultureInfo.CurrentCulture,
        $"{Order.CompletedQuantity:N0} of {Order.PlannedQuantity:N0} built");

    /// <summary>
    /// What the run has cost in material — a dash until anything is built
    /// or scrapped.
    /// </summary>
    public string ScrapLabel => Order.CompletedQuantity + Order.ScrappedQuantity == 0
        ? "—"
        : string.Create(
            CultureInfo.CurrentCulture,
            $"{Order.ScrappedQuantity:N0} scrapped  ·  {Order.ScrapRate:P0}");
}
