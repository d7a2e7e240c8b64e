// Stand-in for the cell's company files and the storage behind them: folders, uploads in two steps
// (the bytes go to a storage address this stand-in hands out, then the upload is completed and
// checked), download addresses and the bin. The bytes are kept in memory.
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Stubs;

public sealed record Folder(Guid FolderId, Guid? ParentId, string Name, string CreatedBy, DateTimeOffset CreatedAt);

public sealed class StoredFile
{
    public Guid FileId { get; init; }
    public Guid? FolderId { get; init; }
    public string Name { get; init; } = "";
    public string ContentType { get; init; } = "";
    public long SizeBytes { get; init; }
    public string Sha256 { get; init; } = "";
    public string State { get; set; } = "pending";
    public string UploadedBy { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; } = Cell.Now;
    public DateTimeOffset? StoredAt { get; set; }
    public DateTimeOffset? BinnedAt { get; set; }
    public string? BinnedBy { get; set; }
    [JsonIgnore] public byte[]? Bytes { get; set; }
}

public static class Files
{
    static readonly List<Folder> Folders = [];
    static readonly List<StoredFile> All = [];

    static StoredFile FileOf(Guid id, params string[] states) =>
        All.FirstOrDefault(file => file.FileId == id && states.Contains(file.State)) ?? throw new Refusal(404, "files_file_unknown");
    static string Storage(HttpRequest request, Guid id) => $"{request.Scheme}://{request.Host}/storage/{id:D}";
    static void Place(Guid? folder, string name, Func<string, bool> taken)
    {
        Cell.Check(!string.IsNullOrWhiteSpace(name), "files_argument_invalid");
        Cell.Check(folder is not { } parent || Folders.Any(known => known.FolderId == parent), "files_folder_unknown", 404);
        Cell.Check(!taken(name.Trim()), "files_name_taken", 409);
    }

    public static void Map(WebApplication app)
    {
        var files = app.MapGroup("/api/v1/files");
        files.MapGet("", (bool? bin) => new
        {
            storageConnected = true, folders = Folders,
            files = All.Where(file => file.State == "stored" || bin == true && file.State == "binned"),
        });
        files.MapPost("/folders", (HttpRequest request, NewFolder body) =>
        {
            Place(body.ParentId, body.Name, name => Folders.Any(folder => folder.ParentId == body.ParentId && folder.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));
            var folder = new Folder(Purchases.Key(request), body.ParentId, body.Name.Trim(), People.NameOf(Cell.Actor), Cell.Now);
            Folders.Add(folder);
            return new { folder.FolderId, replay = false };
        });
        files.MapPost("/uploads", (HttpRequest request, NewUpload body) =>
        {
            Cell.Check(body.SizeBytes is > 0 and <= 52428800L, "files_too_large");
            Place(body.FolderId, body.Name, name => All.Any(file => file.FolderId == body.FolderId && file.State == "stored" && file.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));
            var file = new StoredFile
            {
                FileId = Purchases.Key(request), FolderId = body.FolderId, Name = body.Name.Trim(), ContentType = body.ContentType, SizeBytes = body.SizeBytes,
                Sha256 = body.Sha256, UploadedBy = People.NameOf(Cell.Actor),
            };
            All.Add(file);
            return new { file.FileId, file.State, uploadUrl = Storage(request, file.FileId) };
        });
        files.MapPost("/{id:guid}/complete", (Guid id) =>
        {
            var file = FileOf(id, "pending", "stored");
            if (file.State == "pending")
            {
                var bytes = Cell.Need(file.Bytes, "files_upload_missing", 422);
                Cell.Check(bytes.LongLength == file.SizeBytes, "files_size_mismatch");
                Cell.Check(Convert.ToHexStringLower(SHA256.HashData(bytes)) == file.Sha256, "files_checksum_mismatch");
                (file.State, file.StoredAt) = ("stored", Cell.Now);
            }
            return new { file.SizeBytes };
        });
        files.MapGet("/{id:guid}/download", (HttpRequest request, Guid id) => new { downloadUrl = Storage(request, id), FileOf(id, "stored").Sha256 });
        files.MapPost("/{id:guid}/bin", (Guid id) =>
        {
            var file = FileOf(id, "stored", "binned");
            (file.State, file.BinnedAt, file.BinnedBy) = ("binned", file.BinnedAt ?? Cell.Now, People.NameOf(Cell.Actor));
            return new { file.State };
        });

        // The storage addresses stand for pre-signed ones: they carry no bearer.
        app.MapPut("/storage/{id:guid}", async (Guid id, HttpRequest request) =>
        {
            if (All.FirstOrDefault(file => file.FileId == id && file.State == "pending") is not { } file) return Results.NotFound();
            using var bytes = new MemoryStream();
            await request.Body.CopyToAsync(bytes);
            file.Bytes = bytes.ToArray();
            return Results.Ok();
        });
        app.MapGet("/storage/{id:guid}", (Guid id) =>
            All.FirstOrDefault(file => file.FileId == id) is { Bytes: { } bytes } file ? Results.Bytes(bytes, file.ContentType) : Results.NotFound());
    }

    sealed record NewFolder(Guid? ParentId, string Name);
    sealed record NewUpload(Guid? FolderId, string Name, string ContentType, long SizeBytes, string Sha256);
}
