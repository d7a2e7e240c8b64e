/*
 * Implements IArapReader by turning each call into one CellClient request against the api/v1/arap
 * routes. The six reads are GETs. Five of them share Query's prefix of legal entity and as-at
 * date, with side and kind appended verbatim, while the statement builds its own from/to range
 * instead. The two writes serialise a JSON body with CellClient.Json and pass the caller's key
 * Guid unchanged to SendAsync. Every request uses CancellationToken.None, so the caller cannot
 * cancel any of these calls.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>The real <see cref="IArapReader"/>, over the settlement cell's own
/// reads and the two posting verbs.</summary>
public sealed class HttpArapReader : IArapReader
{
    private readonly CellClient client;

    public HttpArapReader(CellClient client) => this.client = client;

    public Task<CellResult<ArapSummary>> SummaryAsync(Guid entity, DateOnly asAt)
        => client.GetAsync<ArapSummary>(
            Query("summary", entity, asAt), CancellationToken.None);

    public Task<CellResult<IReadOnlyList<PartyAgeing>>> AgeingAsync(
        Guid entity, string side, DateOnly asAt)
        => client.GetAsync<IReadOnlyList<PartyAgeing>>(
            Query("ageing", entity, asAt) + "&side=" + side, CancellationToken.None);

    public Task<CellResult<IReadOnlyList<OpenItemView>>> OpenItemsAsync(
        Guid entity, string side, string kind, DateOnly asAt)
        => client.GetAsync<IReadOnlyList<OpenItemView>>(
            Query("open-items", entity, asAt) + "&side=" + side + "&kind=" + kind,
            CancellationToken.None);

    /// <summary>
    /// The through argument becomes the to parameter. Both dates use invariant yyyy-MM-dd, and the
    /// entity and party ids use the hyphenated D form.
    /// </summary>
    public Task<CellResult<PartyStatement>> StatementAsync(
        Guid entity, Guid party, string side, DateOnly from, DateOnly through)
        => client.GetAsync<PartyStatement>(
            string.Create(CultureInfo.InvariantCulture,
                $"api/v1/arap/statement?legalEntityId={entity:D}&partyId={party:D}"
                + $"&side={side}&from={from:yyyy-MM-dd}&to={through:yyyy-MM-dd}"),
            CancellationToken.None);

    public Task<CellResult<IReadOnlyList<ChaseEntry>>> ChaseAsync(Guid entity, DateOnly asAt)
        => client.GetAsync<IReadOnlyList<ChaseEntry>>(
            Query("chase", entity, asAt), CancellationToken.None);

    public Task<CellResult<ControlAccountReconciliation>> ReconcileAsync(Guid entity, DateOnly asAt)
        => client.GetAsync<ControlAccountReconciliation>(
            Query("reconciliation", entity, asAt), CancellationToken.None);

    public Task<CellResult<SettlementRecorded>> SettleAsync(
        string action, SettlementCommand command, Guid key)
    {
        ArgumentNullException.ThrowIfNull(command);
        // For reallocations the body carries OffVoucherId and OntoVoucherId; every other action
        // sends a single ToVoucherId. The variable is typed object so either anonymous shape fits,
        // and System.Text.Json serialises an object-typed value by its runtime type, so all the
        // fields still appear.
        object body = action == "reallocations"
            ? new
            {
                command.LegalEntityId,
                command.FromVoucherId,
                command.OffVoucherId,
                command.OntoVoucherId,
                command.AmountMinor,
                command.Reason,
            }
            : new
            {
                command.LegalEntityId,
                command.FromVoucherId,
                command.ToVoucherId,
                command.AmountMinor,
                command.Reason,
            };
        // The action string is also the route segment, so it chooses both the body shape and the
        // endpoint.
        return client.SendAsync<SettlementRecorded>(
            HttpMethod.Post, "api/v1/arap/" + action,
            JsonSerializer.Serialize(body, CellClient.Json),
            CancellationToken.None, key);
    }

    public Task<CellResult<WriteOffDrafted>> WriteOffAsync(WriteOffCommand command, Guid key)
        => client.SendAsync<WriteOffDrafted>(
            HttpMethod.Post, "api/v1/arap/write-offs",
            JsonSerializer.Serialize(command, CellClient.Json),
            CancellationToken.None, key);

    /// <summary>
    /// Invariant culture keeps the date digits and separators fixed, whatever the machine's locale.
    /// </summary>
    private static string Query(string path, Guid entity, DateOnly asAt)
        => string.Create(CultureInfo.InvariantCulture,
            $"api/v1/arap/{path}?legalEntityId={entity:D}&asAt={asAt:yyyy-MM-dd}");
}
