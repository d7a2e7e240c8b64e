using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.Manufacturing;

/// <summary>The bills of materials this application speaks with: listing,
/// reading, saving a draft at an expected version, and lifecycle transitions.</summary>
public interface IBomReader
{
    Task<CellResult<IReadOnlyList<BomSummary>>> ListAsync(CancellationToken cancellationToken = default);

    Task<CellResult<BomDetail>> GetAsync(Guid bomId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The expected version guards against overwriting someone else's save, and the reply returns
    /// the bill with its new version.
    /// </summary>
    Task<CellResult<BomDetail>> SaveAsync(Guid bomId, int expectedVersion, BomDraft draft,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Actions are checked against the same version as a save, and each one records its reason.
    /// </summary>
    Task<CellResult<BomDetail>> TransitionAsync(Guid bomId, int expectedVersion, string action,
        string reason, CancellationToken cancellationToken = default);
}
