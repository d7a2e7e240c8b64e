/*
 * Identifies a newly set-up warehouse by its id, site, code and name.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Access;

public sealed record NewSetupWarehouse(
    Guid WarehouseId,
    Guid SiteId,
    string WarehouseCode,
    string Name);
