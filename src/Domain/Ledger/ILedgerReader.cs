using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>
/// The reader face: how this application asks the Ledger context for an
/// entity's accounts, series, periods, vouchers, drafts, and trial balance,
/// and how it decides, transitions, and posts drafts.
/// </summary>
public interface ILedgerReader
{
    /// <summary>
    /// Creates a voucher series for a legal entity; the series id is the
    /// create's idempotency key.
    /// </summary>
    Task<CellResult<SeriesCreated>> CreateSeriesAsync(
        Guid seriesId, Guid legalEntityId, string documentClass, string prefix,
        string gstin, int fiscalYearStartYear, CancellationToken cancellationToken = default);
    Task<CellResult<System.Collections.Generic.IReadOnlyList<LegalEntity>>> ListLegalEntitiesAsync(
        CancellationToken cancellationToken = default);

    Task<CellResult<IReadOnlyList<Account>>> ListAccountsAsync(
        Guid legalEntityId, CancellationToken cancellationToken = default);

    Task<CellResult<IReadOnlyList<LedgerSeries>>> ListSeriesAsync(
        Guid legalEntityId, CancellationToken cancellationToken = default);

    Task<CellResult<IReadOnlyList<Period>>> ListPeriodsAsync(
        Guid legalEntityId, CancellationToken cancellationToken = default);

    Task<CellResult<VoucherPage>> ListVouchersAsync(
        Guid legalEntityId, VoucherFilter filter, CancellationToken cancellationToken = default);

    /// <summary>The entity's drafts in one lifecycle state.</summary>
    Task<CellResult<IReadOnlyList<DraftSummary>>> ListDraftsAsync(
        Guid legalEntityId, string lifecycleState, CancellationToken cancellationToken = default);

    Task<CellResult<TrialBalance>> ReadTrialBalanceAsync(
        Guid legalEntityId, Guid periodId, CancellationToken cancellationToken = default);

    Task<CellResult<Voucher>> GetVoucherAsync(
        Guid voucherId, CancellationToken cancellationToken = default);

    /// <summary>Approves or rejects a draft, with a reason.</summary>
    Task<CellResult<DraftEvent>> DecideDraftAsync(
        Guid draftId, bool approve, string? reason = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The event type names the lifecycle step, and the reason is recorded with it.
    /// </summary>
    Task<CellResult<DraftEvent>> TransitionDraftAsync(
        Guid draftId, string eventType, string? reason = null, CancellationToken cancellationToken = default);

    Task<CellResult<LedgerDraft>> GetDraftAsync(
        Guid draftId, CancellationToken cancellationToken = default);

    /// <summary>Posts a draft at its expected version, naming the approval by
    /// id. An absent series lets the cell choose.</summary>
    Task<CellResult<DraftPosted>> PostDraftAsync(
        Guid draftId, long expectedVersion, Guid? approvalEventId, Guid? seriesId,
        CancellationToken cancellationToken = default);
}
