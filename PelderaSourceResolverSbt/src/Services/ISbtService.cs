/*
 * Declares dependency resolution for one full file path, which returns a sequence of results typed
 * by SbtTextTreeRow.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Sbt.Models;

namespace Peldera.SourceResolver.Sbt.Services;

public interface ISbtService
{
    Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> ResolveDependencies(string fullFilePath);
}
