namespace Peldera.Collectors.Handlers;

/// <summary>
/// Provides read-only access of filesystem entries to code running within an archive DropArtifact.
/// </summary>
/// <remarks>
/// The instance of this object is supplied to a DropArtifact on its execution method only in-memory,
/// and once it finishes, this object is destroyed. If we use a DropArtifact method that executes this
/// object from an async method, this object is no longer valid, and access to it will fail.
/// </remarks>
public interface IArchiveReader
{
    /// <summary>
    /// Returns an enumerable of every file in the archive and an open stream of file data.
    /// </summary>
    /// <returns>An enumerable of full file path + filename and open stream of file.</returns>
    IEnumerable<(string fullFilename, Stream stream)> GetFiles();
    
    /// <summary>
    /// Returns an enumerable of every file full path + filename in the archive.
    /// </summary>
    /// <returns>An enumerable of file full path + filename. </returns>
    IEnumerable<string> GetFilePaths();
    
    /// <summary>
    /// Returns an enumerable of every file full path + filename in the archive that match the regexPattern.
    /// </summary>
    /// <param name="regexPattern">A regex pattern to filter file full paths + filenames by.</param>
    /// <returns>An enumerable of file full paths + filenames.</returns>
    IEnumerable<string> GetFilePathsByPattern(string regexPattern);

    /// <summary>
    /// Retrieves the contents of a text file in the archive DropArtifact.
    /// </summary>
    /// <param name="fullFilename">The relative path + filename of the text file to return.</param>
    /// <returns>A string-content of the input text file.</returns>
    public Task<string> ReadFileAsStringAsync(string fullFilename);

    /// <summary>
    /// Retrieves a read-only stream of an arbitrary file in the archive.
    /// </summary>
    /// <param name="fullFilename">The name of the file to retrieve a stream of.</param>
    /// <returns>A stream of the file contents (the archive entry, not the file on disk).</returns>
    /// <remarks>
    /// For ArchiveReaders this does not obtain an in-memory copy of a file, but opens a read-only copy
    /// of the file at the wanted location in its archive and returns the stream of the open file. This
    /// stream SHOULD NOT be disposed of by the caller--as such, only a stream out of GetFiles() should
    /// be attempted to be disposed of (because those streams were opened by the calling method (GetFiles)
    /// rather than by our custom implementation here).
    /// </remarks>
    Stream ReadFileAsStream(string fullFilename);
}
