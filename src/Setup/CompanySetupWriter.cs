/*
 * Wraps the setup commands on CellClient: creating a legal entity, listing and creating sites and
 * warehouses, and changing a site address. Reads are GETs and writes are POSTs of JSON serialized
 * with CellClient.Json. The two create methods carry ids chosen by the caller. On a transport
 * failure or a 422 status they list the collection and report success only when a record with that
 * id and identical fields is already there; otherwise the first failure is returned.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Infrastructure;
using Warehouse = Dalvodor.Windows.ClientGate.Domain.Masters.Warehouse;

namespace Dalvodor.Windows.ClientGate.Setup;

/// <summary>
/// Success bodies of the create commands, holding the id of the record.
/// </summary>
public sealed record CompanyCreated(Guid LegalEntityId);
public sealed record SiteCreated(Guid SiteId);
/// <summary>
/// SiteId is chosen by the caller, so CreateSiteAsync can find this exact site again after an
/// ambiguous failure.
/// </summary>
public sealed record NewSetupSite(
    Guid SiteId,
    Guid LegalEntityId,
    string SiteCode,
    string Name,
    string StateCode,
    string Line1,
    string Line2,
    string City,
    string Pincode);

/// <summary>
/// The product commands that setup adds.
/// </summary>
public sealed class CompanySetupWriter(CellClient client)
{
    /// <summary>
    /// The caller supplies legalEntityId; it is sent with entityName as one JSON object.
    /// </summary>
    public Task<CellResult<CompanyCreated>> CreateAsync(
        Guid legalEntityId,
        string entityName,
        CancellationToken cancellationToken = default) =>
        client.SendAsync<CompanyCreated>(HttpMethod.Post, "api/v1/ledger/legal-entities",
            JsonSerializer.Serialize(new { legalEntityId, entityName }, CellClient.Json),
            cancellationToken);

    public Task<CellResult<IReadOnlyList<Site>>> ListSitesAsync(
        CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<Site>>("api/v1/masters/sites", cancellationToken);

    /// <summary>
    /// Sends the expected current address together with the new one in a single body.
    /// </summary>
    public Task<CellResult<SiteCreated>> UpdateSiteAddressAsync(
        Guid siteId, SetupSiteAddress expected, SetupSiteAddress address,
        CancellationToken cancellationToken = default) =>
        client.SendAsync<SiteCreated>(HttpMethod.Post, $"api/v1/masters/sites/{siteId:D}/address",
            JsonSerializer.Serialize(new { expected, address }, CellClient.Json),
            cancellationToken);

    public Task<CellResult<IReadOnlyList<Warehouse>>> ListWarehousesAsync(
        CancellationToken cancellationToken = default) =>
        client.GetAsync<IReadOnlyList<Warehouse>>("api/v1/masters/warehouses", cancellationToken);

    /// <summary>
    /// Creates a warehouse under a known site.
    /// </summary>
    public async Task<CellResult<WarehouseCreated>> CreateWarehouseAsync(
        NewSetupWarehouse warehouse,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(warehouse);
        var result = await client.SendAsync<WarehouseCreated>(
            HttpMethod.Post, "api/v1/masters/warehouses",
            JsonSerializer.Serialize(warehouse, CellClient.Json),
            cancellationToken);
        // A retry makes an accepted mutation ambiguous once its response is lost: ordinary transport
        // loss or a timeout after the unaborted write was sent. Prove the exact read projection first.
        if (result.Ok || result.Failure?.Status is not (FailureStatus.Transport or 422)) return result;
        // If this read also fails, listed.Value is null, exact becomes null and the first failure
        // is returned.
        var listed = await ListWarehousesAsync(cancellationToken);
        var exact = listed.Value?.FirstOrDefault(value => value.WarehouseId == warehouse.WarehouseId);
        // Example: the POST times out, the list shows this WarehouseId with the same site, code
        // and name, so a success carrying that id is returned; a differing name keeps the failure.
        return exact is not null && exact.SiteId == warehouse.SiteId
            && exact.WarehouseCode == warehouse.WarehouseCode && exact.Name == warehouse.Name
            ? new CellResult<WarehouseCreated>(new WarehouseCreated(exact.WarehouseId), null)
            : result;
    }

    /// <summary>
    /// Creates a site. When the create fails ambiguously, it counts as created only after the exact
    /// site is visible.
    /// </summary>
    public async Task<CellResult<SiteCreated>> CreateSiteAsync(
        NewSetupSite site,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(site);
        var result = await client.SendAsync<SiteCreated>(
            HttpMethod.Post, "api/v1/masters/sites", JsonSerializer.Serialize(site, CellClient.Json),
            cancellationToken);
        // Same ambiguity as above.
        if (result.Ok || result.Failure?.Status is not (FailureStatus.Transport or 422)) return result;
        // The recovery list uses the same cancellation token as the create.
        var listed = await ListSitesAsync(cancellationToken);
        var exact = listed.Value?.FirstOrDefault(value => value.SiteId == site.SiteId);
        // The legal entity, code, name, state code and all four address fields must match; any
        // mismatch returns the first failure.
        return exact is not null
            && exact.LegalEntityId == site.LegalEntityId && exact.SiteCode == site.SiteCode
            && exact.Name == site.Name && exact.StateCode == site.StateCode
            && exact.Line1 == site.Line1 && exact.Line2 == site.Line2
            && exact.City == site.City && exact.Pincode == site.Pincode
            ? new CellResult<SiteCreated>(new SiteCreated(exact.SiteId), null)
            : result;
    }
}
