using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>
/// The client's edge onto the tenant cell's inventory API: the stock it holds by item, store,
/// status and lot, the movements behind it, and the writes that post, reverse or set a reorder
/// level there.
/// </summary>
public sealed class HttpInventoryReader : IInventoryReader
{
    private const string Root = "api/v1/inventory";

    private readonly CellClient client;

    /// <param name="cell">The HTTP connection to the tenant cell; the cell's base address names its host.</param>
    /// <param name="tenantId">The tenant whose boundary the session shows.</param>
    /// <param name="bearer">Yields the interactive session token.</param>
    public HttpInventoryReader(HttpClient cell, Guid tenantId, Func<CancellationToken, Task<string>> bearer)
    {
        client = new CellClient(cell, tenantId, bearer);
    }

    /// <summary>The firm's stock by item (<c>GET api/v1/inventory/summary</c>).</summary>
    public Task<CellResult<StockSummary>> SummarizeAsync(Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<StockSummary>($"{Root}/summary?legalEntityId={legalEntityId:D}", cancellationToken);

    /// <summary>Where stock stands by store, status and lot, for every item or one.</summary>
    public Task<CellResult<IReadOnlyList<StockLocation>>> ListLocationsAsync(
        Guid legalEntityId, Guid? itemId, CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<StockLocation>>(
            itemId is { } item
                ? $"{Root}/locations?legalEntityId={legalEntityId:D}&itemId={item:D}"
                : $"{Root}/locations?legalEntityId={legalEntityId:D}",
            cancellationToken);

    /// <summary>One page of movements, newest first; the next page is asked for with its cursor.</summary>
    public Task<CellResult<MovementPage>> ListMovementsAsync(MovementFilter filter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        var query = new StringBuilder($"{Root}/movements?limit=")
            .Append(filter.Limit.ToString(CultureInfo.InvariantCulture));
        if (filter.LegalEntityId is { } entity) query.Append(CultureInfo.InvariantCulture, $"&legalEntityId={entity:D}");
        if (filter.ItemId is { } item) query.Append(CultureInfo.InvariantCulture, $"&itemId={item:D}");
        if (filter.WarehouseId is { } warehouse) query.Append(CultureInfo.InvariantCulture, $"&warehouseId={warehouse:D}");
        Append(query, "kind", filter.Kind);
        Append(query, "cursor", filter.Cursor);
        return client.GetAsync<MovementPage>(query.ToString(), cancellationToken);
    }

    public Task<CellResult<MovementDetail>> GetMovementAsync(Guid movementId, CancellationToken cancellationToken = default) =>
        client.GetAsync<MovementDetail>($"{Root}/movements/{movementId:D}", cancellationToken);

    public Task<CellResult<IReadOnlyList<StockLot>>> ListLotsAsync(Guid itemId, CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<StockLot>>($"{Root}/lots?itemId={itemId:D}", cancellationToken);

    public Task<CellResult<IReadOnlyList<StockSerial>>> ListSerialsAsync(
        Guid itemId, string? search = null, CancellationToken cancellationToken = default)
    {
        var query = new StringBuilder($"{Root}/serials?itemId={itemId:D}");
        Append(query, "search", search);
        return client.GetAsync<IReadOnlyList<StockSerial>>(query.ToString(), cancellationToken);
    }

    public Task<CellResult<IReadOnlyList<ReorderPolicy>>> ListReorderLevelsAsync(
        Guid legalEntityId, CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<ReorderPolicy>>($"{Root}/reorder-levels?legalEntityId={legalEntityId:D}", cancellationToken);

    /// <summary>
    /// Post a movement (<c>POST api/v1/inventory/movements</c>) under its own id as idempotency key,
    /// so a resent movement does not move the stock twice.
    /// </summary>
    public Task<CellResult<MovementPosted>> PostMovementAsync(NewMovement movement, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(movement);
        return client.SendAsync<MovementPosted>(HttpMethod.Post, $"{Root}/movements",
            JsonSerializer.Serialize(movement, CellClient.Json), cancellationToken, movement.MovementId);
    }

    /// <summary>Reverse a movement (<c>POST api/v1/inventory/movements/{id}/reverse</c>) with its reason.</summary>
    public Task<CellResult<MovementPosted>> ReverseMovementAsync(
        Guid movementId, string reason, CancellationToken cancellationToken = default) =>
        client.SendAsync<MovementPosted>(HttpMethod.Post, $"{Root}/movements/{movementId:D}/reverse",
            JsonSerializer.Serialize(new { reason }, CellClient.Json), cancellationToken, Guid.CreateVersion7());

    /// <summary>Set an item's reorder level for the firm from today (<c>POST api/v1/inventory/reorder-levels</c>).</summary>
    public Task<CellResult<ReorderPolicyCreated>> SetReorderLevelAsync(
        Guid legalEntityId, Guid itemId, decimal reorderLevel, CancellationToken cancellationToken = default) =>
        client.SendAsync<ReorderPolicyCreated>(HttpMethod.Post, $"{Root}/reorder-levels",
            JsonSerializer.Serialize(new { legalEntityId, itemId, reorderLevel }, CellClient.Json),
            cancellationToken, Guid.CreateVersion7());

    private static void Append(StringBuilder query, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            query.Append('&').Append(name).Append('=').Append(Uri.EscapeDataString(value));
    }
}
