using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Files;

/// <summary>
/// A file Dalvodor keeps, as Dalvodor sees it.
/// </summary>
/// <param name="FileId">The file's id.</param>
/// <param name="FolderId">The folder it is in, or null for the root of the company's files.</param>
/// <param name="Name">The file's name.</param>
/// <param name="ContentType">The container type of the file.</param>
/// <param name="SizeBytes">The file's size, in bytes.</param>
/// <param name="Sha256">The checksum, as text.</param>
/// <param name="State">An upload that began but never finished, or a file that is kept.</param>
/// <param name="UploadedBy">Who added it.</param>
/// <param name="CreatedAt">When the file was named.</param>
/// <param name="StoredAt">When its bytes were stored, or null while the upload is unfinished.</param>
/// <param name="BinnedAt">When it went to the bin, or null if it is kept.</param>
/// <param name="BinnedBy">Who put it in the bin.</param>
public sealed record StoredFile(
    Guid FileId,
    Guid? FolderId,
    string Name,
    string ContentType,
    long SizeBytes,
    string Sha256,
    string State,
    string UploadedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StoredAt,
    DateTimeOffset? BinnedAt,
    string BinnedBy)
{
    /// <summary>The file's id.</summary>
    [JsonPropertyName("fileId")]
    public Guid FileId { get; init; } = FileId;

    /// <summary>The folder it is in, or null for the root.</summary>
    [JsonPropertyName("folderId")]
    public Guid? FolderId { get; init; } = FolderId;

    /// <summary>The file's name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = Name;

    /// <summary>The container type of the file.</summary>
    [JsonPropertyName("contentType")]
    public string ContentType { get; init; } = ContentType;

    /// <summary>The size that arrived, in bytes.</summary>
    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; } = SizeBytes;

    /// <summary>The checksum, as text.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = Sha256;

    /// <summary>An unfinished upload, or a file that is kept.</summary>
    [JsonPropertyName("state")]
    public string State { get; init; } = State;

    /// <summary>Who added it.</summary>
    [JsonPropertyName("uploadedBy")]
    public string UploadedBy { get; init; } = UploadedBy;

    /// <summary>When the file was named.</summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; } = CreatedAt;

    /// <summary>When its bytes were stored, or null while the upload is unfinished.</summary>
    [JsonPropertyName("storedAt")]
    public DateTimeOffset? StoredAt { get; init; } = StoredAt;

    /// <summary>When it went to the bin, or null if it is kept.</summary>
    [JsonPropertyName("binnedAt")]
    public DateTimeOffset? BinnedAt { get; init; } = BinnedAt;

    /// <summary>Who put it in the bin.</summary>
    [JsonPropertyName("binnedBy")]
    public string BinnedBy { get; init; } = BinnedBy;

    /// <summary>How large the file is, in words a person reads.</summary>
    public string SizeLabel => FileTypes.Size(SizeBytes);

    /// <summary>What kind of file this is, from its container type.</summary>
    public string KindLabel => FileTypes.Describe(ContentType);
}
