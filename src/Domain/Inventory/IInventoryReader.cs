/*
 * Declares the Inventory calls this client makes, every one asynchronous, cancellable through an
 * optional token and answered as a CellResult. Reads cover the entity's stock summary, locations,
 * movements, lots, serials and reorder levels. Writes post a movement, reverse one with a reason,
 * and set an item's reorder level.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>
/// The reader face: how this application asks the Inventory context what it
/// holds and what came of each movement, and what the office needs in order
/// to move things.
/// </summary>
public interface IInventoryReader
{
    Task<CellResult<StockSummary>> SummarizeAsync(Guid legalEntityId, CancellationToken cancellationToken = default);

    Task<CellResult<IReadOnlyList<StockLocation>>> ListLocationsAsync(
        Guid legalEntityId, Guid? itemId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Movements come back a page at a time, chosen by the filter; a single movement's detail is
    /// fetched by id through GetMovementAsync.
    /// </summary>
    Task<CellResult<MovementPage>> ListMovementsAsync(
        MovementFilter filter, CancellationToken cancellationToken = default);

    Task<CellResult<MovementDetail>> GetMovementAsync(Guid movementId, CancellationToken cancellationToken = default);

    Task<CellResult<IReadOnlyList<StockLot>>> ListLotsAsync(Guid itemId, CancellationToken cancellationToken = default);

    Task<CellResult<IReadOnlyList<StockSerial>>> ListSerialsAsync(
        Guid itemId, string search = null, CancellationToken cancellationToken = default);

    Task<CellResult<IReadOnlyList<ReorderPolicy>>> ListReorderLevelsAsync(
        Guid legalEntityId, CancellationToken cancellationToken = default);

    Task<CellResult<MovementPosted>> PostMovementAsync(NewMovement movement, CancellationToken cancellationToken = default);

    /// <summary>
    /// A reversal names the movement by id and gives a reason, and it is answered with the same
    /// MovementPosted shape as a post.
    /// </summary>
    Task<CellResult<MovementPosted>> ReverseMovementAsync(
        Guid movementId, string reason, CancellationToken cancellationToken = default);

    Task<CellResult<ReorderPolicyCreated>> SetReorderLevelAsync(
        Guid legalEntityId, Guid itemId, decimal reorderLevel, CancellationToken cancellationToken = default);
}
