using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.PackageManagersDomain;

public static class DependencyResolutionResultExtensions
{
    /// <summary>
    /// The single result as the array a resolver returns.
    /// </summary>
    public static DependencyResolutionResult[] ToArray(this DependencyResolutionResult result) => new[] { result };
}
