using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// A cursor page of item summaries. <c>NextCursor</c> is <c>null</c> on the
/// last page.
/// </summary>
public sealed record ItemPage(
    [property: JsonPropertyName("items")] IReadOnlyList<ItemSummary> Items,
    [property: JsonPropertyName("nextCursor")] string? NextCursor);
