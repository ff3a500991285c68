namespace Peldera.SourceResolver.PackageManagersDomain.Models;

public enum DependencyResolverStatus
{
    Success,
    /// <summary>
    /// Some dependencies could not be resolved, or they came from a fallback.
    /// </summary>
    PartialResult,
    NoDependenciesFound,
    IncompleteExecution,
    /// <summary>
    /// The package manager's own run failed.
    /// </summary>
    PackageManagerFailed
}
