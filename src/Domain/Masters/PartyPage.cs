/*
 * One JSON-bound page of party summaries with a nullable paging cursor.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

public sealed record PartyPage(
    [property: JsonPropertyName("parties")] IReadOnlyList<PartySummary> Parties,
    [property: JsonPropertyName("nextCursor")] string? NextCursor);
