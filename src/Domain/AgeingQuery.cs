namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// One band of an ageing report: how much is outstanding, and for how long it has been due.
/// The bands come out in the order the query defined them (oldest last).
/// </summary>
public sealed record AgeingBucket(
    string Label,
    int FromDays,
    int ToDays,
    decimal Amount,
    int Count);


/// <summary>
/// Reads over a tenant's sales invoices.
/// </summary>
public static class SalesQueries
{
    /// <summary>
    /// Posted invoices with something still owing, valued and counted through each ageing band.
    /// A paid or cancelled invoice owes nothing, so it never appears here at any age.
    /// </summary>
    public static IReadOnlyList<AgeingBucket> Ageing(
        IReadOnlyList<SalesInvoice> invoices,
        DateOnly asAt)
    {
        ArgumentNullException.ThrowIfNull(invoices);

        // The bands run without gaps from int.MinValue to int.MaxValue, so every open invoice
        // lands in exactly one band and the band totals add up to the open total. Zero days,
        // meaning due today, counts as not due.
        var bands = new[]
        {
            ("Not due", int.MinValue, 0),
            ("1–30 days", 1, 30),
            ("31–60 days", 31, 60),
            ("61–90 days", 61, 90),
            ("Over 90 days", 91, int.MaxValue),
        };

        // This is materialised once so the filter is not rerun for each band.
        var open = invoices
            .Where(invoice => invoice.Status == DocumentStatus.Posted && invoice.Outstanding > 0)
            .ToArray();

        return bands
            .Select(bucket =>
            {
                var inBand = open.Where(invoice =>
                {
                    // A positive number means overdue. If the invoice is due on 1 March and asAt
                    // is 31 March, this gives 30, which falls in 1–30 days; asAt 1 April gives 31.
                    var days = asAt.DayNumber - invoice.DueOn.DayNumber;
                    return days >= bucket.Item2 && days <= bucket.Item3;
                }).ToArray();

                return new AgeingBucket(
                    bucket.Item1,
                    bucket.Item2,
                    bucket.Item3,
                    inBand.Sum(invoice => invoice.Outstanding),
                    inBand.Length);
            })
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// What the tenant is owed in total, across every posted invoice.
    /// </summary>
    public static decimal TotalOutstanding(IReadOnlyList<SalesInvoice> invoices)
    {
        ArgumentNullException.ThrowIfNull(invoices);

        return invoices
            .Where(invoice => invoice.Status == DocumentStatus.Posted)
            .Sum(invoice => invoice.Outstanding);
    }

    /// <summary>
    /// What was billed in the same calendar month as <paramref name="asAt"/>, posted invoices only.
    /// A draft has not been billed, and a cancelled one has been taken back, so neither counts.
    /// </summary>
    public static decimal BilledThisMonth(IReadOnlyList<SalesInvoice> invoices, DateOnly asAt)
    {
        ArgumentNullException.ThrowIfNull(invoices);

        return invoices
            .Where(invoice => invoice.Status == DocumentStatus.Posted
                && invoice.IssuedOn.Year == asAt.Year
                && invoice.IssuedOn.Month == asAt.Month)
            .Sum(invoice => invoice.Total);
    }

    /// <summary>
    /// Posted invoices whose IRN still needs someone's attention — not yet submitted, or one the
    /// authority handed back — in the order they were given.
    /// Every other IRN state is left out.
    /// </summary>
    public static IReadOnlyList<SalesInvoice> NeedingIrnAttention(IReadOnlyList<SalesInvoice> invoices)
    {
        ArgumentNullException.ThrowIfNull(invoices);

        var attention = new List<SalesInvoice>();
        // The or belongs to the Irn pattern, so the Posted check applies to both Pending and
        // Failed.
        attention.AddRange(invoices.Where(invoice =>
            invoice.Status == DocumentStatus.Posted
            && invoice.Irn is IrnState.Pending or IrnState.Failed));
        return attention.AsReadOnly();
    }
}
