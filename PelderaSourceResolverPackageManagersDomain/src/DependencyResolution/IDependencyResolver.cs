using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

public interface IDependencyResolver
{
    /// <summary>
    /// Resolves the manifest at relativeFilePath under baseDirectory into one result per manifest
    /// file it covers.
    /// </summary>
    Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions);
}
