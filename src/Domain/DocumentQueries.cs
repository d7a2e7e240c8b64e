namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// Reads over a tenant's stored documents.
/// </summary>
public static class DocumentQueries
{
    /// <summary>
    /// Documents that need someone's attention: every one whose scan is not clean.
    /// Quarantined ones first, then the rest, newest within each group.
    /// </summary>
    public static IReadOnlyList<TenantDocument> NeedingAttention(IReadOnlyList<TenantDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);

        var attention = new List<TenantDocument>();
        attention.AddRange(documents
            .Where(document => document.Scan != ScanState.Clean)
            .OrderBy(document => document.Scan == ScanState.Quarantined ? 0 : 1)
            .ThenByDescending(document => document.UploadedOn));
        return attention.AsReadOnly();
    }

    /// <summary>
    /// Total bytes held across every document.
    /// </summary>
    public static long BytesHeld(IReadOnlyList<TenantDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);

        // Sum over long is checked, so a total past long.MaxValue throws OverflowException rather
        // than wrapping.
        return documents.Sum(document => document.SizeBytes);
    }

    /// <summary>Documents held under a legal hold.</summary>
    public static IReadOnlyList<TenantDocument> UnderLegalHold(IReadOnlyList<TenantDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);

        var held = new List<TenantDocument>();
        held.AddRange(documents.Where(document => document.LegalHold));
        return held.AsReadOnly();
    }

    /// <summary>
    /// Documents that can be deleted at <paramref name="asAt"/>, in the order they were given.
    /// This does not delete anything.
    /// </summary>
    public static IReadOnlyList<TenantDocument> DueForDeletion(
        IReadOnlyList<TenantDocument> documents,
        DateOnly asAt)
    {
        ArgumentNullException.ThrowIfNull(documents);

        var due = new List<TenantDocument>();
        // IsDeletable alone decides whether a document may go; this list only reads that result.
        due.AddRange(documents.Where(document => document.IsDeletable(asAt)));
        return due.AsReadOnly();
    }
}
