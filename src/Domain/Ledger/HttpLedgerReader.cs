/*
 * Maps each ledger read and write onto a path of the ledger service and sends it through one
 * CellClient, which is built from the constructor's HTTP client, tenant id and bearer-token
 * callback. Reads build a path with query parameters and go through the private GetAsync helper.
 * Writes serialize an anonymous object with LedgerJson.Options and POST it. Results come back
 * wrapped in CellResult. Posting, transitions and decisions each target their own sub-path under
 * the draft, so the draft id travels in the URL rather than in the body.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>The Office Ledger endpoints of the Finance and Accounting Cell.</summary>
public sealed class HttpLedgerReader(HttpClient cell, Guid tenantId, Func<CancellationToken, Task<string>> bearer) : ILedgerReader
{
    /// <summary>
    /// A single client serves the whole reader; every public method and both private helpers send
    /// through it, so the tenant and token callback given at construction apply to every request.
    /// </summary>
    private readonly CellClient client = new(cell, tenantId, bearer);

    // Approvals expire after four hours.
    private static readonly TimeSpan ApprovalLifetime = TimeSpan.FromHours(4);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<LegalEntity>>> ListLegalEntitiesAsync(CancellationToken cancellationToken = default) =>
        this.GetAsync<IReadOnlyList<LegalEntity>>("api/v1/context/legal-entities", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<Account>>> ListAccountsAsync(Guid legalEntityId, CancellationToken cancellationToken = default) =>
        this.GetAsync<IReadOnlyList<Account>>($"api/v1/ledger/accounts?legalEntityId={legalEntityId:D}", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<LedgerSeries>>> ListSeriesAsync(Guid legalEntityId, CancellationToken cancellationToken = default) =>
        this.GetAsync<IReadOnlyList<LedgerSeries>>($"api/v1/ledger/series?legalEntityId={legalEntityId:D}", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<Period>>> ListPeriodsAsync(Guid legalEntityId, CancellationToken cancellationToken = default) =>
        this.GetAsync<IReadOnlyList<Period>>($"api/v1/ledger/periods?legalEntityId={legalEntityId:D}", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<VoucherPage>> ListVouchersAsync(
        Guid legalEntityId,
        VoucherFilter filter,
        CancellationToken cancellationToken = default)
    {
        // A null filter throws ArgumentNullException before any request is built, because Limit is
        // read unconditionally on the next line.
        ArgumentNullException.ThrowIfNull(filter);
        // The legal entity and limit are always present. Invariant-culture formatting keeps the
        // query text independent of the current locale; for example, a Limit of 50 gives
        // ...&limit=50.
        var query = new StringBuilder(string.Create(CultureInfo.InvariantCulture, $"api/v1/ledger/vouchers?legalEntityId={legalEntityId:D}&limit={filter.Limit}"));
        // Each optional filter is appended only when it is set, so an unset filter leaves its
        // parameter out of the query instead of sending an empty value.
        if (filter.PeriodId is { } period)
        {
            query.Append(CultureInfo.InvariantCulture, $"&periodId={period:D}");
        }

        if (filter.From is { } from)
        {
            // Only year, month and day are sent, zero-padded, so any time-of-day part of the bound
            // is dropped.
            query.Append(CultureInfo.InvariantCulture, $"&from={from:yyyy-MM-dd}");
        }

        if (filter.To is { } to)
        {
            query.Append(CultureInfo.InvariantCulture, $"&to={to:yyyy-MM-dd}");
        }

        // An empty string is skipped just like null. A non-empty value is percent-escaped so that
        // characters such as & or spaces cannot split the query.
        if (filter.VoucherType is { Length: > 0 } type)
        {
            query.Append("&voucherType=").Append(Uri.EscapeDataString(type));
        }

        if (filter.Cursor is { Length: > 0 } cursor)
        {
            // A non-empty cursor is escaped and passed on unchanged; this method does not look
            // inside it.
            query.Append("&cursor=").Append(Uri.EscapeDataString(cursor));
        }

        return this.GetAsync<VoucherPage>(query.ToString(), cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<IReadOnlyList<DraftSummary>>> ListDraftsAsync(
        Guid legalEntityId,
        string? lifecycleState,
        CancellationToken cancellationToken = default)
    {
        // Unlike the voucher query, this string is built without the invariant culture. The Guid D
        // format has no culture-dependent characters, so the path is the same under any locale.
        string query = $"api/v1/ledger/drafts?legalEntityId={legalEntityId:D}";
        // A null or empty state leaves the parameter out, so no state filter is sent.
        if (lifecycleState is { Length: > 0 } state)
        {
            query += "&state=" + Uri.EscapeDataString(state);
        }

        return this.GetAsync<IReadOnlyList<DraftSummary>>(query, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<TrialBalance>> ReadTrialBalanceAsync(Guid legalEntityId, Guid periodId, CancellationToken cancellationToken = default) =>
        this.GetAsync<TrialBalance>(
            $"api/v1/ledger/trial-balance?legalEntityId={legalEntityId:D}&periodId={periodId:D}",
            cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<Voucher>> GetVoucherAsync(Guid voucherId, CancellationToken cancellationToken = default) =>
        this.GetAsync<Voucher>($"api/v1/ledger/vouchers/{voucherId:D}", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<LedgerDraft>> GetDraftAsync(Guid draftId, CancellationToken cancellationToken = default) =>
        this.GetAsync<LedgerDraft>($"api/v1/ledger/drafts/{draftId:D}", cancellationToken);

    /// <inheritdoc />
    public Task<CellResult<DraftPosted>> PostDraftAsync(
        Guid draftId,
        long expectedVersion,
        Guid? approvalEventId,
        Guid? seriesId,
        CancellationToken cancellationToken = default)
    {
        // occurredAt is stamped from the caller's clock in UTC when the body is serialized, not
        // when the request reaches the server. The nullable approvalEventId and seriesId are
        // serialized as given.
        string body = JsonSerializer.Serialize(new
        {
            expectedVersion,
            approvalEventId,
            seriesId,

            // The envelope's client time.
            occurredAt = DateTimeOffset.UtcNow,
        }, LedgerJson.Options);
        // This call goes straight to the client rather than through the private SendAsync helper,
        // because it passes draftId as an extra argument and the helper's signature has no slot
        // for one.
        return this.client.SendAsync<DraftPosted>(HttpMethod.Post, $"api/v1/ledger/drafts/{draftId:D}/post", body, cancellationToken, draftId);
    }

    /// <inheritdoc />
    public Task<CellResult<SeriesCreated>> CreateSeriesAsync(
        Guid seriesId,
        Guid legalEntityId,
        string documentClass,
        string prefix,
        string gstin,
        int fiscalYearStartYear,
        CancellationToken cancellationToken = default)
    {
        // All six values go into the body unchanged; this method does no checking of the prefix,
        // GSTIN or year.
        string body = JsonSerializer.Serialize(new { seriesId, legalEntityId, documentClass, prefix, gstin, fiscalYearStartYear }, LedgerJson.Options);
        return this.SendAsync<SeriesCreated>(HttpMethod.Post, "api/v1/ledger/series", body, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<DraftEvent>> TransitionDraftAsync(Guid draftId, string eventType, string? reason, CancellationToken cancellationToken = default)
    {
        // expiresAt is written as an explicit null, so a transition body has the same three fields
        // as a decision body.
        string body = JsonSerializer.Serialize(new { eventType, expiresAt = (DateTimeOffset?)null, reason }, LedgerJson.Options);
        return this.SendAsync<DraftEvent>(HttpMethod.Post, $"api/v1/ledger/drafts/{draftId:D}/transitions", body, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CellResult<DraftEvent>> DecideDraftAsync(Guid draftId, bool approve, string? reason, CancellationToken cancellationToken = default)
    {
        // Approval sets expiresAt to the current UTC time plus ApprovalLifetime; for example,
        // approving at 09:00 UTC gives an expiry of 13:00 UTC. Rejection sends a null expiry. The
        // reason is sent in both cases and may be null.
        string eventType = approve ? "approved" : "rejected";
        string body = JsonSerializer.Serialize(
            new { eventType, expiresAt = approve ? DateTimeOffset.UtcNow.Add(ApprovalLifetime) : (DateTimeOffset?)null, reason },
            LedgerJson.Options);
        return this.SendAsync<DraftEvent>(HttpMethod.Post, $"api/v1/ledger/drafts/{draftId:D}/decisions", body, cancellationToken);
    }

    /// <summary>Sends a GET to <paramref name="path"/>.</summary>
    private Task<CellResult<T>> GetAsync<T>(string path, CancellationToken cancellationToken)
        where T : class =>
        this.client.GetAsync<T>(path, cancellationToken);

    /// <summary>Sends <paramref name="body"/> with <paramref name="method"/> to <paramref name="path"/>.</summary>
    private Task<CellResult<T>> SendAsync<T>(HttpMethod method, string path, string body, CancellationToken cancellationToken)
        where T : class =>
        this.client.SendAsync<T>(method, path, body, cancellationToken);
}
