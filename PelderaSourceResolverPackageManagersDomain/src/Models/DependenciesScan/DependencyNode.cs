namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

public class DependencyNode
{
    public ResolvedDependencyV2 Dependency { get; set; }
    /// <summary>
    /// Ids of the nodes this dependency brings in.
    /// </summary>
    public List<Guid> Children { get; set; } = new();

    public DependencyNode Clone() => new() { Dependency = Dependency.Clone(), Children = Children.ToList() };
}
