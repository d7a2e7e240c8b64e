namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// AR invoice.
/// </summary>
public sealed record SalesInvoice(
    string Number,
    DateOnly IssuedOn,
    DateOnly DueOn,
    string PartyCode,
    DocumentStatus Status,
    IrnState Irn,
    decimal Settled,
    IReadOnlyList<SalesInvoiceLine> Lines)
{
    /// <summary>Sum of line values before tax.</summary>
    public decimal Taxable => Lines.Sum(line => line.Taxable);

    public decimal Tax => Lines.Sum(line => line.Tax);

    public decimal Total => Taxable + Tax;

    /// <summary>
    /// What the customer still owes; nothing for a cancelled invoice.
    /// </summary>
    public decimal Outstanding => Status == DocumentStatus.Cancelled
        ? decimal.Zero
        : decimal.Round(Total - Settled, 2);

    /// <summary>
    /// Only posted invoices with a positive balance count; the due date itself is not yet overdue.
    /// </summary>
    public bool IsOverdue(DateOnly asAt) => Status == DocumentStatus.Posted && Outstanding > decimal.Zero && DueOn < asAt;

    /// <summary>
    /// Due on the 10th, asked on the 15th gives 5; IsOverdue guarantees a positive count.
    /// </summary>
    public int DaysOverdue(DateOnly asAt) => IsOverdue(asAt)
        ? checked(asAt.DayNumber - DueOn.DayNumber)
        : 0;
}
