using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// One row of <c>ITEM.ITEM_CATEGORY</c>, wire-shaped by <c>GET /api/masters/categories</c>.
/// The category names what an item is, not only what gets tracked about it.
/// </summary>
public sealed record ItemCategory(
    [property: JsonPropertyName("categoryKey")] string CategoryKey,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("attributeKind")] string AttributeKind,
    [property: JsonPropertyName("isSeeded")] bool IsSeeded)
{
    /// <summary>
    /// A list or combo box displaying this record with no template shows the category's name rather
    /// than its key.
    /// </summary>
    public override string ToString() => Name;
}
