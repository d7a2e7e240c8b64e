/*
 * Wraps a masters reader with a string-keyed list cache. A successful list read is stored with the
 * clock's UTC time. A read that fails with a transport status is answered from the stored list,
 * rebuilt into the caller's result type. Searches, cursor pages, single-record reads and import
 * previews go straight to the inner reader and are never cached. Successful writes call Forget on
 * the affected key prefix. After EndSession, every cached list read returns a session-changed
 * failure, including reads already waiting on the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Dalvodor.Windows.ClientGate.Domain.Cache;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// 把 <see cref="IReferenceCache"/> 架在主数据读者之上：读取成功时把值写进缓存，读取因离线而失败时从缓存补出；写动作成功后作废相应的缓存条目。
/// 带搜索或游标的读取绕过缓存。
/// </summary>
public sealed class CachedMastersReader : IMastersReader
{
    private IMastersReader inner;
    private IReferenceCache cache;
    private readonly TimeProvider clock;
    /// <summary>
    /// Guards ended, LastServedFromCache and the cache writes and fallback reads in ThroughAsync,
    /// so EndSession cannot interleave with them.
    /// </summary>
    private readonly object sessionSync = new();
    /// <summary>
    /// Only EndSession sets this, and nothing here resets it, so an ended instance stays ended.
    /// </summary>
    private bool ended;

    public CachedMastersReader(IMastersReader inner, IReferenceCache cache, TimeProvider? clock = null)
    {
        this.inner = inner;
        this.cache = cache;
        // Defaults to the system clock; its UTC time stamps each cache write.
        this.clock = clock ?? TimeProvider.System;
    }

    public Task<CellResult<SupplierTermsRecorded>> AddSupplierTermsAsync(
        Guid partyId, Guid termsId, DateOnly validFrom, int creditDays, CancellationToken cancellationToken = default)
        => inner.AddSupplierTermsAsync(partyId, termsId, validFrom, creditDays, cancellationToken);

    /// <summary>结束公司会话：清空缓存，此后的每一次读取都返回会话已变更的失败。</summary>
    public void EndSession()
    {
        lock (sessionSync)
        {
            ended = true;
            LastServedFromCache = null;
            // Clearing inside the lock means a ThroughAsync call that finishes its read later sees
            // ended, so it cannot write back into the emptied cache.
            cache.Clear();
        }
    }

    // ---- 缓存存取 ------------------------------------------------------

    /// <summary>上一次从缓存返回的条目的读取时刻；服务器读取成功或会话结束时清空。</summary>
    public DateTimeOffset? LastServedFromCache { get; private set; }

    public IReferenceCache Cache => cache;

    public Task<CellResult<IReadOnlyList<ItemCategory>>> ListCategoriesAsync(CancellationToken cancellationToken = default)
        => ThroughAsync("categories", () => inner.ListCategoriesAsync(cancellationToken), list => list, list => list);

    public Task<CellResult<IReadOnlyList<UqcCode>>> ListUqcCodesAsync(CancellationToken cancellationToken = default)
        => ThroughAsync("uqc", () => inner.ListUqcCodesAsync(cancellationToken), list => list, list => list);

    public Task<CellResult<IReadOnlyList<Brand>>> ListBrandsAsync(CancellationToken cancellationToken = default)
        => ThroughAsync("brands", () => inner.ListBrandsAsync(cancellationToken), list => list, list => list);

    public Task<CellResult<ItemPage>> ListItemsAsync(ItemFilter filter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);

        // 带搜索或游标的读取绕过缓存。
        if (filter.Search is not null || filter.Cursor is not null)
        {
            // The key below leaves out Search and Cursor, so these reads are never stored or
            // served from the cache.
            return inner.ListItemsAsync(filter, cancellationToken);
        }

        // For example, a null CategoryKey, State "active" and Limit 50 give "items:any:active:50";
        // the invariant culture keeps the Limit digits the same under any machine locale.
        string key = string.Create(CultureInfo.InvariantCulture,
            $"items:{filter.CategoryKey ?? "any"}:{filter.State ?? "any"}:{filter.Limit}");
        return ThroughAsync(key,
            () => inner.ListItemsAsync(filter, cancellationToken),
            page => page.Items,
            items => new ItemPage(items, null));
    }

    public Task<CellResult<Item>> GetItemAsync(Guid itemId, CancellationToken cancellationToken = default)
        => inner.GetItemAsync(itemId, cancellationToken);

    public Task<CellResult<IReadOnlyList<ItemRevision>>> ListItemRevisionsAsync(Guid itemId, CancellationToken cancellationToken = default)
        => inner.ListItemRevisionsAsync(itemId, cancellationToken);

    public Task<CellResult<IReadOnlyList<AliasMatch>>> LookupAliasAsync(string aliasText, CancellationToken cancellationToken = default)
        => inner.LookupAliasAsync(aliasText, cancellationToken);

    public Task<CellResult<PartyPage>> ListPartiesAsync(PartyFilter filter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        if (filter.Search is not null || filter.Cursor is not null)
        {
            return inner.ListPartiesAsync(filter, cancellationToken);
        }

        string key = string.Create(CultureInfo.InvariantCulture,
            $"parties:{filter.Role ?? "any"}:{filter.State ?? "any"}:{filter.Limit}");
        return ThroughAsync(key,
            () => inner.ListPartiesAsync(filter, cancellationToken),
            page => page.Parties,
            parties => new PartyPage(parties, null));
    }

    public Task<CellResult<Party>> GetPartyAsync(Guid partyId, CancellationToken cancellationToken = default)
        => inner.GetPartyAsync(partyId, cancellationToken);

    public Task<CellResult<IReadOnlyList<Site>>> ListSitesAsync(CancellationToken cancellationToken = default)
        => ThroughAsync("sites", () => inner.ListSitesAsync(cancellationToken), list => list, list => list);

    public Task<CellResult<IReadOnlyList<Warehouse>>> ListWarehousesAsync(Guid? siteId, CancellationToken cancellationToken = default)
        => ThroughAsync($"warehouses:{siteId?.ToString("N") ?? "any"}",
            () => inner.ListWarehousesAsync(siteId, cancellationToken), list => list, list => list);

    // ---- 写动作：成功后作废自己这份缓存 --------------------------------

    public Task<CellResult<ItemCreated>> CreateItemAsync(NewItem item, CancellationToken cancellationToken = default)
        => ForgettingAsync("items", () => inner.CreateItemAsync(item, cancellationToken));

    public Task<CellResult<ItemCreated>> EnableBatterySerialsAsync(Guid itemId, CancellationToken cancellationToken = default)
        => ForgettingAsync("items", () => inner.EnableBatterySerialsAsync(itemId, cancellationToken));

    public Task<CellResult<BrandCreated>> CreateBrandAsync(Guid brandId, string brandCode, string name, CancellationToken cancellationToken = default)
        => ForgettingAsync("brands", () => inner.CreateBrandAsync(brandId, brandCode, name, cancellationToken));

    public Task<CellResult<RevisionCreated>> ReviseItemAsync(Guid itemId, NewRevision revision, CancellationToken cancellationToken = default)
        => ForgettingAsync("items", () => inner.ReviseItemAsync(itemId, revision, cancellationToken));

    public Task<CellResult<AliasCreated>> AddAliasAsync(Guid itemId, string aliasText, string aliasKind, Guid? brandId, CancellationToken cancellationToken = default)
        => ForgettingAsync("items", () => inner.AddAliasAsync(itemId, aliasText, aliasKind, brandId, cancellationToken));

    public Task<CellResult<Deactivated>> DeactivateItemAsync(Guid itemId, DateOnly inactiveFrom, CancellationToken cancellationToken = default)
        => ForgettingAsync("items", () => inner.DeactivateItemAsync(itemId, inactiveFrom, cancellationToken));

    public Task<CellResult<ImportBatch>> PreviewImportAsync(string kind, IReadOnlyList<IReadOnlyDictionary<string, string>> rows, CancellationToken cancellationToken = default)
        => inner.PreviewImportAsync(kind, rows, cancellationToken);

    public async Task<CellResult<ImportBatch>> ApplyImportAsync(string kind, Guid previewId, CancellationToken cancellationToken = default)
    {
        // One successful apply forgets both the items and parties prefixes; a failed apply leaves
        // both in place.
        CellResult<ImportBatch> result = await inner.ApplyImportAsync(kind, previewId, cancellationToken).ConfigureAwait(false);
        if (result.Ok)
        {
            cache.Forget("items");
            cache.Forget("parties");
        }

        return result;
    }

    /// <summary>读路径：成功 → 写入；失败且是离线 → 尝试吃缓存；其余一律原样穿过。</summary>
    private async Task<CellResult<TResult>> ThroughAsync<TResult, TItem>(
        string key,
        Func<Task<CellResult<TResult>>> read,
        Func<TResult, IReadOnlyList<TItem>> items,
        Func<IReadOnlyList<TItem>, TResult> rebuild)
        where TResult : class
    {
        // Refuses before contacting the server once the session has ended.
        lock (sessionSync)
        {
            if (ended)
            {
                return SessionEnded<TResult>();
            }
        }

        CellResult<TResult> result = await read().ConfigureAwait(false);

        // Checked again after the await because EndSession may have run while the read was in
        // flight; without this check, a result from the old session would be written into the
        // newly cleared cache.
        lock (sessionSync)
        {
            if (ended)
            {
                return SessionEnded<TResult>();
            }

            if (result.Ok)
            {
                // Stores only the items projection; clearing LastServedFromCache marks the latest
                // answer as coming from the server.
                cache.Write(key, items(result.Value!), clock.GetUtcNow());
                LastServedFromCache = null;

                return result;
            }

            // Only transport failures fall back to the cache. Any other failure, or a transport
            // failure with no stored entry, returns the original result and leaves
            // LastServedFromCache unchanged.
            if (result.Failure is not null && result.Failure.Status == FailureStatus.Transport)
            {
                CachedList<TItem>? cached = cache.Read<TItem>(key);
                if (cached is not null)
                {
                    LastServedFromCache = cached.ReadAt;
                    // The rebuilt result has a null failure, so callers see success and must check
                    // LastServedFromCache to know the data came from the cache.
                    return new CellResult<TResult>(rebuild(cached.Items), null);
                }
            }

            return result;
        }
    }

    private static CellResult<T> SessionEnded<T>() where T : class
        => new(null, new CellFailure(401, "client_session_changed", "Refresh the current company session before reading master data."));

    private async Task<CellResult<TResult>> ForgettingAsync<TResult>(string prefix, Func<Task<CellResult<TResult>>> write) where TResult : class
    {
        CellResult<TResult> result = await write().ConfigureAwait(false);
        if (result.Ok)
        {
            cache.Forget(prefix);
        }

        return result;
    }
}
