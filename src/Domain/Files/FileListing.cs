using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Files;

/// <summary>
/// What Files is holding for a company, ready for the surface to show.
/// </summary>
/// <param name="StorageConnected">Whether Dalvodor has anywhere to put a file yet.</param>
/// <param name="Folders">The folder tree.</param>
/// <param name="Files">The files.</param>
public sealed record FileListing(
    bool StorageConnected,
    IReadOnlyList<FileFolder> Folders,
    IReadOnlyList<StoredFile> Files)
{
    /// <summary>Whether storage is connected.</summary>
    [JsonPropertyName("storageConnected")]
    public bool StorageConnected { get; init; } = StorageConnected;

    /// <summary>The folder tree.</summary>
    [JsonPropertyName("folders")]
    public IReadOnlyList<FileFolder> Folders { get; init; } = Folders;

    /// <summary>The files held.</summary>
    [JsonPropertyName("files")]
    public IReadOnlyList<StoredFile> Files { get; init; } = Files;
}
