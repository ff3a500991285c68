/*
 * Adds async whole-file text reads and writes to IFileSystem. A read that fails with an I/O or
 * access error is logged with its path, and the original exception is rethrown.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.FileSystem;

public static class FileSystemExtensions
{
    /// <summary>
    /// Reads the whole file as text; a failure is logged with the path and rethrown.
    /// </summary>
    public static async Task<string> ReadFileAsync(this IFileSystem fileSystem, string path, IExtendedLogger logger, CancellationToken cancellationToken)
    {
        try
        {
            return await fileSystem.File.ReadAllTextAsync(path, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.Error($"Failed to read file {path}", ex);
            // A bare throw keeps the original stack trace; other exception types, such as
            // cancellation, pass through unlogged.
            throw;
        }
    }

    public static Task WriteFileAsync(this IFileSystem fileSystem, string path, string content, CancellationToken cancellationToken) =>
        fileSystem.File.WriteAllTextAsync(path, content, cancellationToken);
}
