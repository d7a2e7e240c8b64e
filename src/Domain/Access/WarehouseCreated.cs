/*
 * Reports the id of a warehouse that was just created.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Access;

public sealed record WarehouseCreated(Guid WarehouseId);
