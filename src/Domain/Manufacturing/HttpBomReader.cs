/*
 * Maps the BOM list, detail, save and lifecycle actions onto paths of the manufacturing service
 * through one CellClient, built from the constructor's HTTP client, tenant id and token callback.
 * Writes carry the caller's expected version and are serialized with CellClient.Json. Save
 * replaces the BOM with a PUT, while actions are POSTed, and both return the updated BomDetail.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Manufacturing;

using System.Net.Http;
using System.Text.Json.Serialization;
using Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>The BOM governance endpoints of the Manufacturing Cell.</summary>
public sealed class HttpBomReader(HttpClient cell, Guid tenantId, Func<CancellationToken, Task<string>> bearer) : IBomReader
{
    /// <summary>
    /// Every method sends through this one instance, so all requests share the same tenant and
    /// token callback.
    /// </summary>
    private readonly CellClient client = new(cell, tenantId, bearer);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<BomSummary>>> ListAsync(CancellationToken cancellationToken = default) =>
        this.client.GetAsync<IReadOnlyList<BomSummary>>("api/v1/manufacturing/boms/", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<BomDetail>> GetAsync(Guid bomId, CancellationToken cancellationToken = default) =>
        this.client.GetAsync<BomDetail>($"api/v1/manufacturing/boms/{bomId:D}", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<BomDetail>> SaveAsync(
        Guid bomId,
        int expectedVersion,
        BomDraft draft,
        CancellationToken cancellationToken = default) =>
        this.client.SendAsync<BomDetail>(HttpMethod.Put, $"api/v1/manufacturing/boms/{bomId:D}",
            System.Text.Json.JsonSerializer.Serialize(new { expectedVersion, draft }, CellClient.Json),
            cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<BomDetail>> TransitionAsync(
        Guid bomId,
        int expectedVersion,
        string action,
        string? reason,
        CancellationToken cancellationToken = default)
    {
        // The action string becomes the last path segment, so an action of approve posts to
        // .../boms/{id}/approve. The body carries only the expected version and an optional
        // reason.
        string body = System.Text.Json.JsonSerializer.Serialize(new { expectedVersion, reason }, CellClient.Json);
        return this.client.SendAsync<BomDetail>(HttpMethod.Post, $"api/v1/manufacturing/boms/{bomId:D}/{action}", body, cancellationToken);
    }
}
