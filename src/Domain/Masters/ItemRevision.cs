using System.Globalization;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// One immutable revision of an item.
/// </summary>
public sealed record ItemRevision(
    [property: JsonPropertyName("revisionId")] Guid RevisionId,
    [property: JsonPropertyName("revisionNo")] int RevisionNo,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("brandId")] Guid? BrandId,
    [property: JsonPropertyName("brandName")] string? BrandName,
    [property: JsonPropertyName("uqcCode")] string? UqcCode,
    [property: JsonPropertyName("hsnSacCode")] string? HsnSacCode,
    [property: JsonPropertyName("hsnSacDescription")] string? HsnSacDescription,
    [property: JsonPropertyName("validFrom")] DateOnly ValidFrom,
    [property: JsonPropertyName("validTo")] DateOnly? ValidTo,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("createdBySubject")] string CreatedBySubject,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt)
{
    /// <summary>
    /// <c>from 12 May 2026</c> (no ValidTo) or <c>12 May 2026 — 30 Sep
    /// 2026</c>, dates formatted dd MMM yyyy in the current culture.
    /// </summary>
    public string Interval =>
        ValidTo is { } to
            ? $"{ValidFrom.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)} — {to.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)}"
            : $"from {ValidFrom.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)}";
}
