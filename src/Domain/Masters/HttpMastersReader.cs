/*
 * Exposes the masters catalog over HTTP by turning each interface call into a relative URL and,
 * for writes, a JSON body. Every request goes through the one CellClient built in the constructor,
 * which holds the HttpClient, the tenant id and the bearer delegate. Reads call GetAsync, and
 * writes call SendAsync with POST. Bodies use the CellClient.Json serializer options. List
 * endpoints build a query string that starts with the limit and adds optional filters only when
 * they are non-empty, and each import call passes a fresh version-7 Guid as an extra SendAsync
 * argument.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>The HTTP-backed masters catalog reader.</summary>
public sealed class HttpMastersReader : IMastersReader
{
    /// <summary>
    /// Shared by every method, so the tenant and bearer given at construction apply to all requests
    /// this reader makes.
    /// </summary>
    private readonly CellClient client;

    /// <summary>Initializes the reader with an HTTP client, the organization identity, and the session bearer.</summary>
    public HttpMastersReader(HttpClient cell, Guid tenantId, Func<CancellationToken, Task<string?>> bearer)
    {
        client = new CellClient(cell, tenantId, bearer);
    }

    /// <inheritdoc />
    public Task<CellResult<ItemCreated>> EnableBatterySerialsAsync(Guid itemId, CancellationToken cancellationToken = default)
        => client.SendAsync<ItemCreated>(HttpMethod.Post, $"api/v1/masters/items/{itemId:D}/serial-tracking", "{}", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<SupplierTermsRecorded>> AddSupplierTermsAsync(Guid partyId, Guid termsId, DateOnly validFrom, int creditDays, CancellationToken cancellationToken = default)
    {
        // Unlike the item and deactivation payloads, validFrom goes in as a DateOnly and its
        // format is left to the serializer options rather than written by hand.
        var body = JsonSerializer.Serialize(
            new { termsId, validFrom, creditDays }, CellClient.Json);
        return client.SendAsync<SupplierTermsRecorded>(HttpMethod.Post, $"api/v1/masters/parties/{partyId:D}/supplier-terms", body, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<ItemCategory>>> ListCategoriesAsync(CancellationToken cancellationToken = default)
        => client.GetAsync<IReadOnlyList<ItemCategory>>("api/v1/masters/categories", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<UqcCode>>> ListUqcCodesAsync(CancellationToken cancellationToken = default)
        => client.GetAsync<IReadOnlyList<UqcCode>>("api/v1/masters/uqc", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<Brand>>> ListBrandsAsync(CancellationToken cancellationToken = default)
        => client.GetAsync<IReadOnlyList<Brand>>("api/v1/masters/brands", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<ItemPage>> ListItemsAsync(ItemFilter filter, CancellationToken cancellationToken = default)
    {
        // Fails before any URL is built, so a null filter never reaches the network.
        ArgumentNullException.ThrowIfNull(filter);
        // Formatting with the invariant culture keeps the limit free of culture-specific digits or
        // separators. Because the query always starts with limit, Append can always prefix '&'; a
        // Limit of 50 gives "api/v1/masters/items?limit=50".
        var query = new StringBuilder(string.Create(CultureInfo.InvariantCulture, $"api/v1/masters/items?limit={filter.Limit}"));
        Append(query, "search", filter.Search);
        Append(query, "category", filter.CategoryKey);
        Append(query, "state", filter.State);
        // The paging cursor is sent as "after". With Search "ab c" and no other filters set, the
        // URL becomes "...?limit=50&search=ab%20c".
        Append(query, "after", filter.Cursor);
        return client.GetAsync<ItemPage>(query.ToString(), cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<Item>> GetItemAsync(Guid itemId, CancellationToken cancellationToken = default)
        => client.GetAsync<Item>($"api/v1/masters/items/{itemId:D}", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<ItemRevision>>> ListItemRevisionsAsync(Guid itemId, CancellationToken cancellationToken = default)
        => client.GetAsync<IReadOnlyList<ItemRevision>>($"api/v1/masters/items/{itemId:D}/revisions", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<AliasMatch>>> LookupAliasAsync(string aliasText, CancellationToken cancellationToken = default)
        => client.GetAsync<IReadOnlyList<AliasMatch>>("api/v1/masters/items/lookup?alias=" + Uri.EscapeDataString(aliasText), cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<PartyPage>> ListPartiesAsync(PartyFilter filter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // Same pattern as the item listing, with role in place of category.
        var query = new StringBuilder(string.Create(CultureInfo.InvariantCulture, $"api/v1/masters/parties?limit={filter.Limit}"));
        Append(query, "search", filter.Search);
        Append(query, "role", filter.Role);
        Append(query, "state", filter.State);
        Append(query, "after", filter.Cursor);
        return client.GetAsync<PartyPage>(query.ToString(), cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<Party>> GetPartyAsync(Guid partyId, CancellationToken cancellationToken = default)
        => client.GetAsync<Party>($"api/v1/masters/parties/{partyId:D}", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<Site>>> ListSitesAsync(CancellationToken cancellationToken = default)
        => client.GetAsync<IReadOnlyList<Site>>("api/v1/masters/sites", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<Warehouse>>> ListWarehousesAsync(Guid? siteId, CancellationToken cancellationToken = default)
        => client.GetAsync<IReadOnlyList<Warehouse>>(siteId is { } site ? $"api/v1/masters/warehouses?siteId={site:D}" : "api/v1/masters/warehouses", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<ItemCreated>> CreateItemAsync(NewItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // HsnSacCode is trimmed or dropped to null, and ValidFrom is written as yyyy-MM-dd.
        // gstRates is always sent empty. At most one alias is sent, of kind "oem-model" with no
        // brand, and only when AliasText is non-empty. Battery attributes are wrapped under
        // "attributes", or battery is null.
        var body = JsonSerializer.Serialize(new
        {
            itemCode = item.ItemCode,
            categoryKey = item.CategoryKey,
            trackingMode = item.TrackingMode,
            name = item.Name,
            uqcCode = item.UqcCode,
            hsnSacCode = Blank(item.HsnSacCode),
            brandId = item.BrandId,
            validFrom = item.ValidFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            gstRates = Array.Empty<object>(),
            aliases = string.IsNullOrEmpty(item.AliasText) ? Array.Empty<object>() : (object[])[new { aliasText = item.AliasText, aliasKind = "oem-model", brandId = (Guid?)null }],
            battery = item.Battery is null ? null : new { attributes = item.Battery },
        }, CellClient.Json);
        // The new item's result comes back as ItemCreated, the same type used by
        // EnableBatterySerialsAsync.
        return client.SendAsync<ItemCreated>(HttpMethod.Post, "api/v1/masters/items", body, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<BrandCreated>> CreateBrandAsync(Guid brandId, string brandCode, string name, CancellationToken cancellationToken = default)
    {
        // The caller supplies brandId, so the id is fixed on the client side. brandCode and name
        // are serialized as given, with no null check here.
        var body = JsonSerializer.Serialize(new { brandId, brandCode, name }, CellClient.Json);
        return client.SendAsync<BrandCreated>(HttpMethod.Post, "api/v1/masters/brands", body, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<RevisionCreated>> ReviseItemAsync(Guid itemId, NewRevision revision, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(revision);
        // Matches the create payload minus itemCode, categoryKey, trackingMode, gstRates and
        // aliases, and adds reason. Date and HSN/SAC handling is the same as in CreateItemAsync.
        var body = JsonSerializer.Serialize(new
        {
            name = revision.Name,
            uqcCode = revision.UqcCode,
            hsnSacCode = Blank(revision.HsnSacCode),
            brandId = revision.BrandId,
            validFrom = revision.ValidFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            reason = revision.Reason,
            battery = revision.Battery is null ? null : new { attributes = revision.Battery },
        }, CellClient.Json);
        return client.SendAsync<RevisionCreated>(HttpMethod.Post, $"api/v1/masters/items/{itemId:D}/revisions", body, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<AliasCreated>> AddAliasAsync(Guid itemId, string aliasText, string aliasKind, Guid? brandId, CancellationToken cancellationToken = default)
    {
        // A null brandId is serialized as is rather than omitted, unless the shared options say
        // otherwise.
        var body = JsonSerializer.Serialize(new { aliasText, aliasKind, brandId }, CellClient.Json);
        return client.SendAsync<AliasCreated>(HttpMethod.Post, $"api/v1/masters/items/{itemId:D}/aliases", body, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<Deactivated>> DeactivateItemAsync(Guid itemId, DateOnly inactiveFrom, CancellationToken cancellationToken = default)
    {
        // The date is formatted by hand as yyyy-MM-dd, matching the create and revise payloads.
        var body = JsonSerializer.Serialize(
            new { inactiveFrom = inactiveFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }, CellClient.Json);
        return client.SendAsync<Deactivated>(HttpMethod.Post, $"api/v1/masters/items/{itemId:D}/deactivate", body, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<ImportBatch>> PreviewImportAsync(string kind, IReadOnlyList<IReadOnlyDictionary<string, string>> rows, CancellationToken cancellationToken = default)
    {
        // Each row dictionary is serialized as a JSON object of string values. The Guid is created
        // per call, so calling this again for the same rows sends a different value.
        var body = JsonSerializer.Serialize(new { kind, mode = "preview", rows }, CellClient.Json);
        return client.SendAsync<ImportBatch>(HttpMethod.Post, "api/v1/masters/imports", body, cancellationToken, Guid.CreateVersion7());
    }

    /// <inheritdoc />
    public Task<CellResult<ImportBatch>> ApplyImportAsync(string kind, Guid previewId, CancellationToken cancellationToken = default)
    {
        // Only previewId identifies what to apply, so the rows are not sent again. The mode string
        // is the only other difference from the preview request.
        var body = JsonSerializer.Serialize(new { kind, mode = "apply", previewId }, CellClient.Json);
        return client.SendAsync<ImportBatch>(HttpMethod.Post, "api/v1/masters/imports", body, cancellationToken, Guid.CreateVersion7());
    }

    /// <summary>
    /// Maps null, empty and whitespace-only input to null and trims the rest, so " 8507 " becomes
    /// "8507" and "  " becomes null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static void Append(StringBuilder query, string name, string? value)
    {
        // Skips only null or empty values, so a whitespace-only value is still sent as %20.
        // EscapeDataString keeps characters such as '&' or '=' in a search term from splitting the
        // query.
        if (!string.IsNullOrEmpty(value))
            query.Append('&').Append(name).Append('=').Append(Uri.EscapeDataString(value));
    }
}
