using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.Files;

/// <summary>
/// The Files context's client face: the listing, folder creation, upload,
/// download, and Bin.
/// </summary>
public interface IFilesReader
{
    /// <summary>
    /// Files in the Bin are listed only when includeBin is true.
    /// </summary>
    Task<CellResult<FileListing>> ListAsync(bool includeBin, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null parent places the folder at the top level.
    /// </summary>
    Task<CellResult<FileFolder>> CreateFolderAsync(Guid? parentId, string name, CancellationToken cancellationToken = default);

    /// <summary>Uploads the file at the path into the folder, reporting
    /// progress as text.</summary>
    Task<CellResult<StoredFile>> UploadAsync(string path, Guid? folderId,
        IProgress<string> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The destination is a local path that the stored file is written to.
    /// </summary>
    Task<CellResult<StoredFile>> DownloadAsync(StoredFile file, string destination,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The stored file's bytes are written into the stream, checked against the stored digest.
    /// </summary>
    Task<CellResult<System.IO.Stream>> ReadAsync(Guid fileId, System.IO.Stream destination,
        CancellationToken cancellationToken = default);

    Task<CellResult<StoredFile>> BinAsync(StoredFile file, CancellationToken cancellationToken = default);
}
