/*
 * Loads a company's people and role catalog together and discards any answer that a later Bind or
 * ReadAsync has made stale.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.People;

/// <summary>一同取回的两份读结果：人员列表与角色目录。</summary>
public sealed record PeopleDirectoryLoad(CellResult<IReadOnlyList<Person>> People, CellResult<RoleCatalog> Catalog);

/// <summary>
/// 一次取回当前公司的人员与角色目录：两次读取并发进行，并让过期的应答失效。
/// </summary>
public sealed class PeopleDirectoryLoader
{
    private IPeopleReader? reader;
    private long generation;

    /// <summary>公司会话换了读者——此后先前拿到的一切应答一律作废。</summary>
    public void Bind(IPeopleReader? source)
    {
        reader = source;
        generation++;
    }

    /// <summary>只有读取期间读者与代次都未改变时才返回结果；否则返回 <see langword="null"/>，绝不返回已经过期的结果。</summary>
    public async Task<PeopleDirectoryLoad?> ReadAsync(CancellationToken cancellationToken = default)
    {
        IPeopleReader? source = reader;
        // Taking a fresh ticket invalidates any earlier ReadAsync still waiting, so only the
        // latest call can return data; even a null reader advances the counter.
        long ticket = ++generation;
        if (source is null)
        {
            return null;
        }

        Task<CellResult<IReadOnlyList<Person>>> people = source.ListAsync(cancellationToken);
        Task<CellResult<RoleCatalog>> catalog = source.ListRolesAsync(cancellationToken);
        // Both reads start before either is awaited, so they run concurrently; if either faults,
        // WhenAll throws instead of returning null.
        await Task.WhenAll(people, catalog).ConfigureAwait(true);

        return ticket == generation && ReferenceEquals(source, reader)
            ? new PeopleDirectoryLoad(await people.ConfigureAwait(true), await catalog.ConfigureAwait(true))
            : null;
    }
}
