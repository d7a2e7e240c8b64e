using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Files;

/// <summary>
/// A folder in the company's file tree, as Dalvodor sees it.
/// </summary>
/// <param name="FolderId">The folder's id.</param>
/// <param name="ParentId">Its parent folder, or null for a top-level folder.</param>
/// <param name="Name">The folder's name within its parent.</param>
/// <param name="CreatedBy">Who created it.</param>
/// <param name="CreatedAt">When it was created.</param>
public sealed record FileFolder(
    Guid FolderId,
    Guid? ParentId,
    string Name,
    string CreatedBy,
    DateTimeOffset CreatedAt)
{
    /// <summary>The folder's id.</summary>
    [JsonPropertyName("folderId")]
    public Guid FolderId { get; init; } = FolderId;

    /// <summary>Its parent folder, or null for a top-level folder.</summary>
    [JsonPropertyName("parentId")]
    public Guid? ParentId { get; init; } = ParentId;

    /// <summary>The folder's name within its parent.</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = Name;

    /// <summary>Who created it.</summary>
    [JsonPropertyName("createdBy")]
    public string CreatedBy { get; init; } = CreatedBy;

    /// <summary>When it was created.</summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; } = CreatedAt;
}
