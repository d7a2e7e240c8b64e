using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// A list row for the items read model. <c>Name</c> may be <c>null</c> for an
/// item that has no revision yet.
/// </summary>
public sealed record ItemSummary(
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("categoryKey")] string CategoryKey,
    [property: JsonPropertyName("trackingMode")] string TrackingMode,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("inactiveFrom")] DateOnly? InactiveFrom,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("brandName")] string? BrandName,
    [property: JsonPropertyName("uqcCode")] string? UqcCode,
    [property: JsonPropertyName("hsnSacCode")] string? HsnSacCode,
    [property: JsonPropertyName("revisionNo")] int? RevisionNo)
{
    /// <summary>
    /// What the list cell shows as its title: the catalogue name, falling
    /// back to <c>(no revision)</c> when there is none.
    /// </summary>
    public string DisplayName => Name ?? "(no revision)";

    /// <summary>
    /// True when the current revision lacks an HSN/SAC code.
    /// </summary>
    public bool NeedsHsn => string.IsNullOrEmpty(HsnSacCode);

    /// <summary>
    /// True when the state is exactly <c>active</c> (ordinal comparison).
    /// </summary>
    public bool IsActive => string.Equals(State, "active", StringComparison.Ordinal);

    /// <summary>
    /// Pre-joined detail for the second row: category · brand · UQC · HSN,
    /// with blank facets omitted.
    /// </summary>
    public string DetailLine =>
        "  ·  " + string.Join("  ·  ",
            new[] { CategoryKey, BrandName, UqcCode, HsnSacCode is { Length: > 0 } ? "HSN " + HsnSacCode : null }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
}
