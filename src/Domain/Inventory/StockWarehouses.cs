namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

// Inside the namespace, so Masters' types are found before the snapshot's types of the same name.
using Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// A warehouse belongs to one site and never to an entity directly; entity
/// scope is "active warehouses of this entity's active sites".
/// </summary>
internal static class StockWarehouses
{
    internal static IEnumerable<Warehouse> Eligible(
        Guid entityId, IReadOnlyList<Site> sites, IReadOnlyList<Warehouse> warehouses)
    {
        // Both State checks are exact and case-sensitive.
        var activeSites = sites
            .Where(site => site.LegalEntityId == entityId && site.State == "active")
            .Select(site => site.SiteId)
            .ToHashSet();

        // Evaluated lazily on each enumeration; an active warehouse under an inactive site, or
        // another entity's site, is left out.
        return warehouses.Where(
            w => w.State == "active" && activeSites.Contains(w.SiteId));
    }
}
