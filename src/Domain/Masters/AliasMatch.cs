/*
 * Immutable record for one alias search hit. Its JSON attributes map each property to a camelCase
 * name, so System.Text.Json can deserialize it straight from a payload.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// BrandId and BrandName are nullable, so a hit can carry no brand.
/// </summary>
public sealed record AliasMatch(
    [property: JsonPropertyName("itemId")] Guid ItemId,
    [property: JsonPropertyName("itemCode")] string ItemCode,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("alias")] string Alias,
    [property: JsonPropertyName("aliasKind")] string AliasKind,
    [property: JsonPropertyName("brandId")] Guid? BrandId,
    [property: JsonPropertyName("brandName")] string? BrandName,
    [property: JsonPropertyName("itemState")] string ItemState);
