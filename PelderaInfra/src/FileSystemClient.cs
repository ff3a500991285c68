/*
 * Implements the storage-client interface on local disk, rooted at a working directory that the
 * constructor creates if absent. Every public path is relative to that root and goes through
 * GetFullPath, which rejects anything resolving outside it; listings and upload URLs are mapped
 * back to relative form by GetRelativePath. Writes share one pattern: IsExistsAsync and
 * ShouldWrite decide whether to write, CreatePath makes missing parent folders, then the data is
 * written. Copying streams the source from GetFileStreamAsync into UploadFileAsync, so
 * destinations sit under the same root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Peldera.Infra;

public sealed class FileSystemClient : IStorageServiceClient
{
    private const int FileStreamBufferSize = 4096;
    /// <summary>
    /// Kept as passed, not resolved; GetFullPath joins onto it and GetRelativePath strips it as a
    /// literal prefix.
    /// </summary>
    private readonly string _workingDirectory;

    public FileSystemClient(string workingDirectory)
    {
        Ensure.NotNullOrWhitespace(nameof(workingDirectory), workingDirectory);

        DirectoryUtils.CreateIfNotExists(workingDirectory);
        _workingDirectory = workingDirectory;
    }

    public Task<bool> IsExistsAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        var path = GetFullPath(relativePath);

        // True for a folder as well as a file, so the write methods also skip an existing folder
        // path unless overwrite is set.
        return Task.FromResult(File.Exists(path) || Directory.Exists(path));
    }

    public Task<Maybe<IRemoteFile>> GetFileAsync(string relativePath,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        string path = GetFullPath(relativePath);

        // The stream is opened read-write with shared access and handed to the wrapper; nothing
        // here disposes it.
        Maybe<IRemoteFile> remoteFile =
            File.Exists(path)
                ? Maybe<IRemoteFile>.Set(new RemoteFileSystemFile(GetWritableFileStream(path), relativePath))
                : Maybe<IRemoteFile>.None;

        return Task.FromResult(remoteFile);
    }

    public async Task<bool> GetFileAsync(string externalRelativePath, string filePathToSaveObjectTo,
        CancellationToken cancellationToken = default)
    {
        // The destination is resolved under the working directory like any relative path, and an
        // existing destination is left as is because overwrite is false; true is returned whether
        // or not a write happened.
        await CopyFileAsync(externalRelativePath, filePathToSaveObjectTo, false, cancellationToken);

        return true;
    }

    public Task<Maybe<Stream>> GetFileStreamAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        // File.OpenRead throws when the file is missing, so a returned result is always Set.
        var file = File.OpenRead(GetFullPath(relativePath));

        return Task.FromResult(Maybe<Stream>.Set(file));
    }

    public async Task UploadFileAsync(Stream content, string relativePath, bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNull(nameof(content), content);
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        bool isExists = await IsExistsAsync(relativePath);
        if (ShouldWrite(isExists, overwrite))
        {
            using FileStream dest = GetWritableFileStream(CreatePath(GetFullPath(relativePath)));
            // OpenOrCreate keeps the old content, and the copy writes over it from the start.
            await content.CopyToAsync(dest);
            // Truncating at the write position removes the old tail: a 100-byte file overwritten
            // with 40 bytes would otherwise stay 100 bytes long.
            dest.SetLength(dest.Position);
        }
    }

    public async Task PutBufferAsObjectAsync(string data, string relativePath, bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        // Blank text is rejected, while the byte overload below accepts an empty array.
        Ensure.NotNullOrWhitespace(nameof(data), data);
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        bool isExists = await IsExistsAsync(relativePath);
        // WriteAllTextAsync replaces the whole file, so no truncation step is needed here.
        if (ShouldWrite(isExists, overwrite))
            await File.WriteAllTextAsync(CreatePath(GetFullPath(relativePath)), data, cancellationToken);
    }

    public async Task PutBufferAsObjectAsync(byte[] data, string relativePath, bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNull(nameof(data), data);
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        bool isExists = await IsExistsAsync(relativePath);
        if (ShouldWrite(isExists, overwrite))
            await File.WriteAllBytesAsync(CreatePath(GetFullPath(relativePath)), data, cancellationToken);
    }

    public Task<IReadOnlyCollection<string>>
        GetRecursiveDirectoryListAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        var list = new List<string>();
        // Entries are relative file paths; folders themselves are not listed.
        InnerGetDirectoryListRecursive(list, GetFullPath(relativePath));

        return Task.FromResult<IReadOnlyCollection<string>>(list);
    }

    public Task<Maybe<IRemoteFile>> GetUploadedFileAsync(string uploadUrl,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhitespace(nameof(uploadUrl), uploadUrl);

        var uri = new Uri(uploadUrl);
        // Only file: URIs pass; LocalPath is then made relative to the working directory before
        // the normal lookup.
        if (uri.Scheme != Uri.UriSchemeFile)
            throw new ArgumentOutOfRangeException(nameof(uploadUrl),
                $"Cannot process {uploadUrl} value's scheme: {uri.Scheme}, only file system paths are supported");

        return GetFileAsync(GetRelativePath(uri.LocalPath), cancellationToken);
    }

    public async Task<bool>
    CopyFileAsync(string relativePath, string destRelativePath, bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        // GetFileStreamAsync throws for a missing source, so HasValue holds here; the stream is
        // disposed once the upload ends.
        Maybe<Stream> stream = await GetFileStreamAsync(relativePath, cancellationToken);
        if (stream.HasValue)
            await using (stream.Value)
                await UploadFileAsync(stream.Value, destRelativePath, overwrite, cancellationToken);

        return true;
    }

    public async Task<bool> DeleteFileAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        // Blank relativePath is caught inside IsExistsAsync.
        if (await IsExistsAsync(relativePath, cancellationToken)) File.Delete(GetFullPath(relativePath));

        return true;
    }

    private void InnerGetDirectoryListRecursive(List<string> listing, string path)
    {
        // Depth-first: a folder's files are added before any of its subfolders are walked.
        listing.AddRange(Directory.EnumerateFiles(path).Select(GetRelativePath));
        foreach (string directory in Directory.EnumerateDirectories(path))
            InnerGetDirectoryListRecursive(listing, directory);
    }

    private string GetRelativePath(string fullPath)
    {
        // Strips the working directory plus one separator when it is a case-insensitive prefix;
        // otherwise the path is returned unchanged. With root "/data", "/data/a/b.txt" becomes
        // "a/b.txt".
        return fullPath.IndexOf(_workingDirectory + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase) != 0
            ? fullPath
            : fullPath.Remove(0, _workingDirectory.Length + 1);
    }

    private static string CreatePath(string fullPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

        return fullPath;
    }

    private string GetFullPath(string relativePath)
    {
        // The joined, unresolved path is what gets returned; the resolution below serves only the
        // containment check.
        string path = Path.Join(_workingDirectory, relativePath);

        StringComparison comparison =
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        string baseFullPath = Path.GetFullPath(_workingDirectory);
        // A trailing separator on both sides makes the check whole-folder, so root "/data" does
        // not admit "/data2/x", and the root itself, such as ".", still passes.
        if (!Path.EndsInDirectorySeparator(baseFullPath))
            baseFullPath += Path.DirectorySeparatorChar;

        string resolvedPath = Path.GetFullPath(path);
        if (!Path.EndsInDirectorySeparator(resolvedPath))
            resolvedPath += Path.DirectorySeparatorChar;

        // Example: root "/data" and "../etc/x" resolve to "/data/" and "/etc/x/", so the prefix
        // test fails and this throws.
        if (!resolvedPath.StartsWith(baseFullPath, comparison))
            throw new ArgumentOutOfRangeException(nameof(relativePath),
                $"Path {relativePath} is outside of the working directory");

        return path;
    }

    private bool ShouldWrite(bool isExists, bool overwrite) => !isExists || overwrite;

    private static FileStream GetWritableFileStream(string fullPath)
    {
        return new FileStream(fullPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite,
            FileStreamBufferSize, true);
    }
}
