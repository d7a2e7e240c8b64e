/*
 * Declares the masters calls this client makes, each asynchronous, cancellable through an optional
 * token and answered as a CellResult. Reads list or fetch categories, unit codes, brands, items
 * with their revisions and aliases, parties, sites and warehouses. Writes create and revise items,
 * add aliases and supplier terms, create brands and deactivate items. Imports take two calls: a
 * preview built from keyed spreadsheet rows, then an apply that names that preview.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>The masters this application speaks with: categories, units,
/// brands, items, aliases, parties, sites, warehouses, and imports.</summary>
public interface IMastersReader
{
    /// <summary>Records new credit terms for a supplier from a given date.</summary>
    Task<CellResult<SupplierTermsRecorded>> AddSupplierTermsAsync(
        Guid partyId, Guid termsId, DateOnly validFrom, int creditDays,
        CancellationToken cancellationToken = default);
    Task<CellResult<IReadOnlyList<ItemCategory>>> ListCategoriesAsync(CancellationToken cancellationToken = default);
    Task<CellResult<IReadOnlyList<UqcCode>>> ListUqcCodesAsync(CancellationToken cancellationToken = default);
    Task<CellResult<IReadOnlyList<Brand>>> ListBrandsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller chooses the new brand's id, as it does the terms id for supplier terms.
    /// </summary>
    Task<CellResult<BrandCreated>> CreateBrandAsync(Guid brandId, string brandCode, string name,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Items and parties come back a page at a time through their filters, while the category,
    /// unit-code, brand and site lists take no filter.
    /// </summary>
    Task<CellResult<ItemPage>> ListItemsAsync(ItemFilter filter, CancellationToken cancellationToken = default);
    Task<CellResult<Item>> GetItemAsync(Guid itemId, CancellationToken cancellationToken = default);

    /// <summary>Switches serial tracking on for a battery item.</summary>
    Task<CellResult<ItemCreated>> EnableBatterySerialsAsync(
        Guid itemId, CancellationToken cancellationToken = default);

    Task<CellResult<IReadOnlyList<ItemRevision>>> ListItemRevisionsAsync(
        Guid itemId, CancellationToken cancellationToken = default);

    Task<CellResult<IReadOnlyList<AliasMatch>>> LookupAliasAsync(
        string aliasText, CancellationToken cancellationToken = default);

    Task<CellResult<PartyPage>> ListPartiesAsync(PartyFilter filter, CancellationToken cancellationToken = default);
    Task<CellResult<Party>> GetPartyAsync(Guid partyId, CancellationToken cancellationToken = default);
    Task<CellResult<IReadOnlyList<Site>>> ListSitesAsync(CancellationToken cancellationToken = default);

    Task<CellResult<IReadOnlyList<Warehouse>>> ListWarehousesAsync(
        Guid? siteId = null, CancellationToken cancellationToken = default);

    Task<CellResult<ItemCreated>> CreateItemAsync(NewItem item, CancellationToken cancellationToken = default);

    Task<CellResult<RevisionCreated>> ReviseItemAsync(Guid itemId, NewRevision revision,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// An alias carries its text, a kind string and an optional brand.
    /// </summary>
    Task<CellResult<AliasCreated>> AddAliasAsync(Guid itemId, string aliasText, string aliasKind,
        Guid? brandId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivation takes the date from which the item is inactive.
    /// </summary>
    Task<CellResult<Deactivated>> DeactivateItemAsync(Guid itemId, DateOnly inactiveFrom,
        CancellationToken cancellationToken = default);

    /// <summary>Previews an import of the given kind from spreadsheet rows.</summary>
    Task<CellResult<ImportBatch>> PreviewImportAsync(string kind,
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Apply repeats the import kind and names the preview by id, so PreviewImportAsync must be
    /// called first and its id kept.
    /// </summary>
    Task<CellResult<ImportBatch>> ApplyImportAsync(string kind, Guid previewId,
        CancellationToken cancellationToken = default);
}
