/*
 * Declares asynchronous operations on a storage addressed by relative paths. They cover existence
 * checks, reads that wrap the file or stream in Maybe, a download into a local file, uploads and
 * buffer puts with an overwrite flag, recursive listing, copy and delete. Every method takes an
 * optional cancellation token.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Peldera.Infra;

/// <summary>
/// A storage of files addressed by paths relative to its root.
/// </summary>
public interface IStorageServiceClient
{
    Task<bool> IsExistsAsync(string relativePath, CancellationToken cancellationToken = default);

    Task<Maybe<IRemoteFile>> GetFileAsync(string relativePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the overload above, this one writes the object into a local file path and reports the
    /// outcome as a bool instead of returning the file.
    /// </summary>
    Task<bool> GetFileAsync(string externalRelativePath, string filePathToSaveObjectTo,
        CancellationToken cancellationToken = default);

    Task<Maybe<Stream>> GetFileStreamAsync(string relativePath, CancellationToken cancellationToken = default);

    Task UploadFileAsync(Stream content, string relativePath, bool overwrite = false,
        CancellationToken cancellationToken = default);

    Task PutBufferAsObjectAsync(string data, string relativePath, bool overwrite = false,
        CancellationToken cancellationToken = default);

    Task PutBufferAsObjectAsync(byte[] data, string relativePath, bool overwrite = false,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<string>> GetRecursiveDirectoryListAsync(string relativePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Addressed by an upload URL rather than by a storage-relative path.
    /// </summary>
    Task<Maybe<IRemoteFile>> GetUploadedFileAsync(string uploadUrl, CancellationToken cancellationToken = default);

    Task<bool> CopyFileAsync(string relativePath, string destRelativePath, bool overwrite = false,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteFileAsync(string relativePath, CancellationToken cancellationToken = default);
}
