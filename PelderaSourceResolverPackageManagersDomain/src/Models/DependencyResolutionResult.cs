using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.Models;

/// <summary>
/// The dependency tree resolved for one manifest file, with how the resolution went.
/// </summary>
public class DependencyResolutionResult
{
    public string PackageManagerFile { get; set; }
    public ResolvingModuleType ResolvingModuleType { get; set; }
    public DependencyResolverStatus DependencyResolverStatus { get; set; }
    public string Message { get; set; }
    /// <summary>
    /// Nodes by id: direct dependencies have IsDirect set, and each node lists its children's ids.
    /// </summary>
    public IDictionary<Guid, DependencyNode> Dependencies { get; set; } = new Dictionary<Guid, DependencyNode>();
}
