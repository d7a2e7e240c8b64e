/*
 * Uses the shared CellClient for JSON calls and a separate redirect-free HttpClient for file
 * bytes, sent to or fetched from URLs the ERP returns. An upload checks the file locally, hashes
 * it, starts, optionally PUTs, then completes. A download gets a link, streams the bytes while
 * hashing them, and accepts them only if the local SHA-256 equals the ERP's digest. Transfer and
 * file-system errors become CellResult failures, while a cancellation the caller requested
 * propagates. Dispose releases only the byte client.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Files;

public sealed class HttpFilesReader : IFilesReader, IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names, so the anonymous request bodies serialise as parentId,
    /// sizeBytes and so on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private CellClient cellClient;

    // A redirect-free client for the bytes themselves.
    private readonly HttpClient storage;

    public HttpFilesReader(CellClient cell)
    {
        cellClient = cell;
        // With auto-redirect off, a 3xx from the store is not a success status and becomes a
        // files_upload_failed or files_download_failed result.
        storage = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            // A 50 MB file on a slow customer line is minutes, not the twenty seconds a JSON call deserves.
            Timeout = TimeSpan.FromMinutes(10),
        };
    }

    // ---- files ------------------------------------------------------------------------------------

    public Task<CellResult<FileListing>> ListAsync(bool includeBin, CancellationToken cancellationToken = default) =>
        cellClient.GetAsync<FileListing>(includeBin ? "api/v1/files?bin=true" : "api/v1/files", cancellationToken);

    public async Task<CellResult<FileFolder>> CreateFolderAsync(Guid? parentId, string name,
        CancellationToken cancellationToken = default)
    {
        // The folder id is made here and passed to SendAsync; the returned FileFolder carries this
        // id, not the FolderId in the response.
        var folderId = Guid.CreateVersion7();
        var posted = await cellClient.SendAsync<FolderCreated>(HttpMethod.Post, "api/v1/files/folders",
            JsonSerializer.Serialize(new { parentId, name }, Json), cancellationToken, folderId);
        // On success the folder is rebuilt locally from the trimmed name, an empty string and the
        // local clock; no response field is copied into it.
        return posted.Value is null
            ? new CellResult<FileFolder>(null, posted.Failure)
            : new CellResult<FileFolder>(
                new FileFolder(folderId, parentId, name.Trim(), string.Empty, DateTimeOffset.Now));
    }

    public async Task<CellResult<StoredFile>> UploadAsync(string path, Guid? folderId,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Only the final path segment is sent as the name, so C:\work\q3.xlsx uploads as q3.xlsx.
        var name = Path.GetFileName(path);
        var contentType = FileTypes.ContentTypeFor(name);
        if (contentType is null)
        {
            // Refused before any byte moves: an ERP that serves an .exe back out is an ERP that
            // distributes malware under its own name.
            return Failure<StoredFile>("files_type_refused", 422);
        }

        long size;
        string sha256;
        try
        {
            // The size is read before hashing; an oversized file and an empty one both stop here
            // with status 422.
            size = new FileInfo(path).Length;
            if (size > FileTypes.MaximumBytes)
            {
                return Failure<StoredFile>("files_too_large", 422);
            }

            if (size == 0)
            {
                return Failure<StoredFile>("files_unreadable", 422);
            }

            progress?.Report($"Checking {name}…");
            await using (var hashing = File.OpenRead(path))
            {
                sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(hashing, cancellationToken));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Failure<StoredFile>("files_unreadable", 422);
        }

        // The file id is generated locally and reused in the complete call and the returned
        // StoredFile, so the caller's record matches what was started.
        var fileId = Guid.CreateVersion7();
        var started = await cellClient.SendAsync<UploadStarted>(HttpMethod.Post, "api/v1/files/uploads",
            JsonSerializer.Serialize(new { folderId, name, contentType, sizeBytes = size, sha256 }, Json),
            cancellationToken, fileId);
        // A failed start returns the server's failure unchanged and no bytes are sent.
        if (started.Value is not { } upload)
        {
            return new CellResult<StoredFile>(null, started.Failure);
        }

        // When the start response carries no upload URL, the PUT is skipped and the code goes
        // straight to the complete call.
        if (upload.UploadUrl is not null)
        {
            // The bytes travel to the object store by a link the ERP minted. A refused length here is the
            // store saying the same thing the ERP already said about the size.
            progress?.Report($"Uploading {name}…");
            try
            {
                await using var stream = File.OpenRead(path);
                using var put = new HttpRequestMessage(HttpMethod.Put, upload.UploadUrl) { Content = new StreamContent(stream) };
                put.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                // The length comes from the size measured earlier, so the request sends a fixed
                // Content-Length rather than a chunked body.
                put.Content.Headers.ContentLength = size;
                using var response = await storage.SendAsync(put, cancellationToken).ConfigureAwait(true);
                if (!response.IsSuccessStatusCode)
                {
                    return Failure<StoredFile>("files_upload_failed", 502);
                }
            }
            catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException
                                          && !cancellationToken.IsCancellationRequested)
            {
                return Failure<StoredFile>("files_upload_failed", FailureStatus.Transport);
            }
        }

        // Completion follows the PUT, or the start directly when no URL was given; the size comes
        // from this response, while name, type and digest are local values.
        var attached = await cellClient.SendAsync<UploadCompleted>(HttpMethod.Post,
            $"api/v1/files/{fileId:D}/complete", "{}", cancellationToken);
        // Both timestamps use the local clock and the state is fixed to stored rather than read
        // from the server.
        return attached.Value is null
            ? new CellResult<StoredFile>(null, attached.Failure)
            : new CellResult<StoredFile>(new StoredFile(fileId, folderId, name, contentType,
                attached.Value.SizeBytes, sha256, "stored", string.Empty, DateTimeOffset.Now, DateTimeOffset.Now,
                null, null));
    }

    public async Task<CellResult<StoredFile>> DownloadAsync(StoredFile file, string destination,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        // The link and the expected digest come from the ERP; the bytes then come from the store
        // through the redirect-free client.
        var linked = await cellClient.GetAsync<DownloadLink>($"api/v1/files/{file.FileId:D}/download", cancellationToken)
            .ConfigureAwait(true);
        if (linked.Value is not { } download)
        {
            return new CellResult<StoredFile>(null, linked.Failure);
        }

        // Bytes land in a sibling file named after the destination plus a fixed suffix, so a
        // failure never leaves a partial file at the destination path itself.
        var staging = destination + ".dalvodor-download";
        try
        {
            // ResponseHeadersRead lets the body stream into the file instead of being buffered in
            // memory first.
            using var response = await storage.GetAsync(download.DownloadUrl,
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                return Failure<StoredFile>("files_download_failed", 502);
            }

            // The ERP stores the digest; this machine computes its own from the bytes it received, so a
            // tampered object in the store is caught here rather than opened on a laptop that trusted it.
            string hash;
            await using (var target = File.Create(staging))
            {
                // The staging stream is closed when this block ends, before the digest is compared
                // and the file moved.
                hash = await CopyHashedAsync(response, target, cancellationToken).ConfigureAwait(true);
            }

            // Ordinal comparison means the ERP's digest must be lowercase hex; an uppercase digest
            // of the same bytes counts as a mismatch.
            if (!string.Equals(hash, download.Sha256, StringComparison.Ordinal))
            {
                File.Delete(staging);
                return Failure<StoredFile>("files_checksum_mismatch", 422);
            }

            // The move is the whole guarantee: a caller that opened the destination never sees half a file.
            File.Move(staging, destination, overwrite: true);
            return new CellResult<StoredFile>(file);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException
                                      or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Cleanup can fail too; only an IOException from it is swallowed.
            try
            {
                File.Delete(staging);
            }
            catch (IOException)
            {
                // Staging is invisible to anyone looking for the file; a leftover costs the customer a few bytes.
            }

            return Failure<StoredFile>("files_download_failed", FailureStatus.Transport);
        }
    }

    /// <summary>
    /// Reads a stored file's bytes into the stream, through the same download route and digest
    /// check as <see cref="DownloadAsync"/>; on a failure the stream may hold part of the bytes.
    /// </summary>
    public async Task<CellResult<Stream>> ReadAsync(Guid fileId, Stream destination, CancellationToken cancellationToken = default)
    {
        // There is no staging here: bytes go into the caller's stream as they arrive.
        ArgumentNullException.ThrowIfNull(destination);
        var linked = await cellClient.GetAsync<DownloadLink>($"api/v1/files/{fileId:D}/download", cancellationToken)
            .ConfigureAwait(true);
        if (linked.Value is not { } download)
        {
            return new CellResult<Stream>(null, linked.Failure);
        }

        try
        {
            using var response = await storage.GetAsync(download.DownloadUrl,
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                return Failure<Stream>("files_download_failed", 502);
            }

            // The stream is the value only when the digest matches; it is not rewound, so a
            // seekable stream is left positioned after the last byte written.
            return string.Equals(await CopyHashedAsync(response, destination, cancellationToken).ConfigureAwait(true),
                    download.Sha256, StringComparison.Ordinal)
                ? new CellResult<Stream>(destination)
                : Failure<Stream>("files_checksum_mismatch", 422);
        }
        catch (Exception e) when (e is HttpRequestException or IOException
                                      or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return Failure<Stream>("files_download_failed", FailureStatus.Transport);
        }
    }

    /// <summary>
    /// Copies the response body into the target and returns the lowercase hex SHA-256 of exactly
    /// the bytes written.
    /// </summary>
    private static async Task<string> CopyHashedAsync(HttpResponseMessage response, Stream target, CancellationToken cancellationToken)
    {
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(true);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each read takes at most 81,920 bytes, so a 200,000-byte body needs at least three reads;
        // each chunk is hashed and then written in the order received.
        var buffer = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(true)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(true);
        }

        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    public async Task<CellResult<StoredFile>> BinAsync(StoredFile file, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        var binned = await cellClient.SendAsync<Binned>(HttpMethod.Post, $"api/v1/files/{file.FileId:D}/bin", "{}",
            cancellationToken);
        // The record is copied with state binned and the local time; the State in the response is
        // not read.
        return binned.Value is null
            ? new CellResult<StoredFile>(null, binned.Failure)
            : new CellResult<StoredFile>(file with { State = "binned", BinnedAt = DateTimeOffset.Now });
    }

    public void Dispose() => storage.Dispose();

    /// <summary>
    /// Local failures get status 422 unless another is given, with a message FileWords builds from
    /// the code and status.
    /// </summary>
    private static CellResult<T> Failure<T>(string code, int status = 422) where T : class =>
        new(null, new CellFailure(status, code, FileWords.Describe(code, status)));

    /// <summary>
    /// Response shapes for CellClient to parse; FolderCreated and Binned only tell success from
    /// failure, since none of their values are read.
    /// </summary>
    private sealed record FolderCreated(
        [property: System.Text.Json.Serialization.JsonPropertyName("folderId")] Guid FolderId,
        [property: System.Text.Json.Serialization.JsonPropertyName("replay")] bool Replay);

    private sealed record UploadStarted(
        [property: System.Text.Json.Serialization.JsonPropertyName("fileId")] Guid FileId,
        [property: System.Text.Json.Serialization.JsonPropertyName("state")] string State,
        [property: System.Text.Json.Serialization.JsonPropertyName("uploadUrl")] Uri? UploadUrl);

    private sealed record UploadCompleted(
        [property: System.Text.Json.Serialization.JsonPropertyName("sizeBytes")] long SizeBytes);

    private sealed record DownloadLink(
        [property: System.Text.Json.Serialization.JsonPropertyName("downloadUrl")] Uri DownloadUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256);

    private sealed record Binned(
        [property: System.Text.Json.Serialization.JsonPropertyName("state")] string State);
}
