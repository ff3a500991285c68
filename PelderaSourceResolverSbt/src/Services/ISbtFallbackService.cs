/*
 * Declares making fallback files from sbt command output, and later removing them by folder.
 */
namespace Peldera.SourceResolver.Sbt.Services;

public interface ISbtFallbackService
{
    Task<IEnumerable<string>> GenerateFallbackFiles(string commandOutput);
    void RemoveFallbackFiles(IEnumerable<string> folders);
}
