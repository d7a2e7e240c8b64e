using Dalvodor.Windows.ClientGate.Domain.Manufacturing;

namespace Dalvodor.Windows.ClientGate.Domain.Manufacturing
{
    /// <summary>
    /// One BOM, as the list shows it: the revision in hand, whether that is the
    /// approved one, and when the service last wrote it.
    /// </summary>
    public sealed record BomSummary(
        Guid BomId,
        Guid ProductItemId,
        string ProductCode,
        Guid SiteId,
        string SiteCode,
        int CurrentVersion,
        string State,
        DateTimeOffset UpdatedAt,
        int? ApprovedVersion);
}
