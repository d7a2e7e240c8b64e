/*
 * Exercises HttpFilesReader against two stubs. CellStub stands in for the API, and StorageStub is
 * a loopback HTTP listener standing in for the storage link the cell hands out. An upload runs in
 * order: ask the cell for an upload slot, PUT the bytes to the returned link, then tell the cell
 * the file is complete. A download asks the cell for a link and digest and keeps the fetched copy
 * only if it matches. xUnit builds a new instance for each test, so each test gets its own temp
 * folder, removed in Dispose.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalvodor.Windows.ClientGate.Domain.Files;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Files;

/// <summary>Each job of the company Files screen, through <see cref="HttpFilesReader"/> on a stub cell.</summary>
public sealed class HttpFilesReaderTests : IDisposable
{
    private static readonly Guid FileId = Guid.Parse("0196a1b2-0000-7000-8000-00000000f11e");
    private static readonly Guid FolderId = Guid.Parse("0196a1b2-0000-7000-8000-0000000f01de");
    /// <summary>
    /// A small payload whose SHA-256 is the digest that Stored() and the upload body expect.
    /// </summary>
    private static readonly byte[] Bytes = Encoding.UTF8.GetBytes("%PDF-1.7 a test certificate");
    /// <summary>
    /// This field initialiser runs once per test instance, so folders are never shared.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("clientgate-files-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// Describes the payload as the cell would. The digest is lower-case hex so it compares equal
    /// to the text the reader sends and checks.
    /// </summary>
    private static StoredFile Stored() => new(FileId, FolderId, "coa.pdf", "application/pdf", Bytes.Length,
        Convert.ToHexStringLower(SHA256.HashData(Bytes)), "stored", "asha", DateTimeOffset.Now, DateTimeOffset.Now, null, null);

    /// <summary>
    /// Only a true includeBin adds the bin query.
    /// </summary>
    [Theory]
    [InlineData(true, "/api/v1/files?bin=true")]
    [InlineData(false, "/api/v1/files")]
    public async Task ListsTheFoldersAndFiles(bool includeBin, string path)
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""
            {"storageConnected":true,
             "folders":[{"folderId":"{{FolderId}}","parentId":null,"name":"Certificates","createdBy":"asha","createdAt":"2026-09-01T10:00:00+05:30"}],
             "files":[{"fileId":"{{FileId}}","folderId":"{{FolderId}}","name":"coa.pdf","contentType":"application/pdf","sizeBytes":2048,
                       "sha256":"ab","state":"binned","uploadedBy":"asha","createdAt":"2026-09-01T10:00:00+05:30","storedAt":null,
                       "binnedAt":"2026-09-02T10:00:00+05:30","binnedBy":"ravi"}]}
            """);
        using var reader = new HttpFilesReader(cell.Client());

        var listing = (await reader.ListAsync(includeBin)).Value!;

        Assert.Equal((HttpMethod.Get, path, null), cell.Single());
        Assert.True(listing.StorageConnected);
        Assert.Equal("Certificates", Assert.Single(listing.Folders).Name);
        var file = Assert.Single(listing.Files);
        // State comes from the reply, the kind word from the PDF type, and 2048 bytes shows as "2
        // KiB".
        Assert.Equal((FolderId, "binned", "PDF document", "2 KiB"), (file.FolderId!.Value, file.State, file.KindLabel, file.SizeLabel));
    }

    [Fact]
    public async Task CreatesAFolderUnderItsParentWithTheIdItMinted()
    {
        var cell = CellStub.Answering(HttpStatusCode.Created, $$"""{"folderId":"{{Guid.NewGuid()}}","replay":false}""");
        using var reader = new HttpFilesReader(cell.Client());

        // The name is passed with surrounding spaces on purpose.
        var made = (await reader.CreateFolderAsync(FolderId, "  Test reports ")).Value!;

        var (method, path, body, request) = Assert.Single(cell.Requests);
        Assert.Equal((HttpMethod.Post, "/api/v1/files/folders"), (method, path));
        // The body carries the name exactly as typed, spaces included.
        Assert.Equal($$"""{"parentId":"{{FolderId}}","name":"  Test reports "}""", body);
        // The header is sent before any reply exists, and the stub replies with a different random
        // id. A match therefore shows the result keeps the id the client chose.
        Assert.Equal(made.FolderId.ToString("D"), Assert.Single(request.Headers.GetValues("Idempotency-Key")));
        // Only the returned name is trimmed.
        Assert.Equal((FolderId, "Test reports"), (made.ParentId!.Value, made.Name));
    }

    [Fact]
    public async Task UploadsTheBytesToTheStorageLinkThenCompletesTheFile()
    {
        var path = Path.Combine(folder, "coa.pdf");
        await File.WriteAllBytesAsync(path, Bytes);
        // The storage stub answers the PUT with an empty body.
        using var storage = new StorageStub([]);
        // The /complete route gets the final size. Any other route gets a pending slot whose
        // upload link points at the storage stub.
        var cell = new CellStub(request => CellStub.Reply(HttpStatusCode.OK, request.RequestUri!.AbsolutePath.EndsWith("/complete")
            ? $$"""{"sizeBytes":{{Bytes.Length}}}"""
            : $$"""{"fileId":"{{Guid.NewGuid()}}","state":"pending","uploadUrl":"{{storage.Url}}"}"""));
        using var reader = new HttpFilesReader(cell.Client());

        var stored = (await reader.UploadAsync(path, FolderId)).Value!;

        Assert.Equal(2, cell.Requests.Count);
        var (method, route, body, request) = cell.Requests[0];
        Assert.Equal((HttpMethod.Post, "/api/v1/files/uploads"), (method, route));
        // Camel-case names in this order: folder, name, type from the extension, size, digest.
        Assert.Equal(JsonSerializer.Serialize(new { folderId = FolderId, name = "coa.pdf", contentType = "application/pdf",
            sizeBytes = Bytes.Length, sha256 = Stored().Sha256 }), body);
        // The idempotency header and the /complete route both use the returned file's id.
        Assert.Equal(stored.FileId.ToString("D"), Assert.Single(request.Headers.GetValues("Idempotency-Key")));
        Assert.Equal((HttpMethod.Post, $"/api/v1/files/{stored.FileId:D}/complete"), (cell.Requests[1].Method, cell.Requests[1].Path));
        // Completes once the stub has finished its single request.
        var served = await storage.Served;
        Assert.Equal(("PUT", "application/pdf"), (served.Method, served.ContentType));
        Assert.Equal(Bytes, served.Body);
        Assert.Equal((FolderId, "stored", (long)Bytes.Length), (stored.FolderId!.Value, stored.State, stored.SizeBytes));
    }

    /// <summary>
    /// A refused type, an empty file and a file one byte over the limit are each stopped by local
    /// checks.
    /// </summary>
    [Theory]
    [InlineData("setup.exe", 10, "files_type_refused")]
    [InlineData("empty.pdf", 0, "files_unreadable")]
    [InlineData("scan.pdf", FileTypes.MaximumBytes + 1, "files_too_large")]
    public async Task RefusesAnUploadBeforeAskingTheCell(string name, long size, string code)
    {
        var path = Path.Combine(folder, name);
        using (var file = File.Create(path))
        {
            // SetLength gives the file its size without writing data, so the over-limit case needs
            // no real content.
            file.SetLength(size);
        }

        var cell = CellStub.Answering(HttpStatusCode.OK, "{}");
        using var reader = new HttpFilesReader(cell.Client());

        var result = await reader.UploadAsync(path, null);

        Assert.Equal(code, result.Failure!.Code);
        // Nothing was sent to the cell.
        Assert.Empty(cell.Requests);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SavesADownloadOnlyWhenItMatchesTheStoredDigest(bool matches)
    {
        using var storage = new StorageStub(Bytes);
        // Sixty-four zeros give a digest the payload cannot match.
        var digest = matches ? Stored().Sha256 : new string('0', 64);
        var cell = CellStub.Answering(HttpStatusCode.OK, $$"""{"downloadUrl":"{{storage.Url}}","sha256":"{{digest}}"}""");
        using var reader = new HttpFilesReader(cell.Client());
        var destination = Path.Combine(folder, "saved.pdf");

        var result = await reader.DownloadAsync(Stored(), destination);

        Assert.Equal((HttpMethod.Get, $"/api/v1/files/{FileId:D}/download", null), cell.Single());
        // A mismatch returns files_checksum_mismatch, and a match returns no failure.
        Assert.Equal(matches ? null : "files_checksum_mismatch", result.Failure?.Code);
        Assert.Equal(matches, File.Exists(destination) && File.ReadAllBytes(destination).SequenceEqual(Bytes));
        // After a mismatch the folder holds no file at all, not even a partial copy. After a match
        // it holds only the destination.
        Assert.Equal(matches ? [destination] : Array.Empty<string>(), Directory.GetFiles(folder));
    }

    [Fact]
    public async Task MovesAFileToTheBin()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, """{"state":"binned"}""");
        using var reader = new HttpFilesReader(cell.Client());

        var binned = (await reader.BinAsync(Stored())).Value!;

        // Binning posts an empty JSON object.
        Assert.Equal((HttpMethod.Post, $"/api/v1/files/{FileId:D}/bin", "{}"), cell.Single());
        Assert.Equal((FileId, "binned"), (binned.FileId, binned.State));
        // The reply holds only the state, yet the result has a bin time, so the reader fills it
        // in.
        Assert.NotNull(binned.BinnedAt);
    }

    /// <summary>
    /// The storage link HttpFilesReader's own client goes to: one request served on loopback and
    /// recorded as method, content type and body.
    /// </summary>
    private sealed class StorageStub : IDisposable
    {
        private readonly HttpListener listener = new();

        public StorageStub(byte[] answer)
        {
            // HttpListener needs an explicit port. A TcpListener on port 0 lets the system pick a
            // free one, which is read and then released for the HttpListener.
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Url = new Uri($"http://127.0.0.1:{port}/object");
            // Serving starts in the constructor, so the listener is already waiting when the
            // reader sends.
            Served = ServeAsync(answer);
        }

        public Uri Url { get; }

        public Task<(string Method, string? ContentType, byte[] Body)> Served { get; }

        public void Dispose() => listener.Close();

        private async Task<(string, string?, byte[])> ServeAsync(byte[] answer)
        {
            // Only one request is served, which matches the single storage call in each test.
            var context = await listener.GetContextAsync();
            using var body = new MemoryStream();
            // The request body is read in full before the reply is written.
            await context.Request.InputStream.CopyToAsync(body);
            // The content length is set so the client reads exactly the answer bytes.
            context.Response.ContentLength64 = answer.Length;
            await context.Response.OutputStream.WriteAsync(answer);
            context.Response.Close();
            return (context.Request.HttpMethod, context.Request.ContentType, body.ToArray());
        }
    }
}
