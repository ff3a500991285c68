using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

public static class TextTreeDependencyResolver<T> where T : ITextTreeRow
{
    /// <summary>
    /// Adds the rows, in report order, to the service's tree: depth 0 rows are direct, each deeper
    /// row is a child of the nearest shallower row before it. An ignored row is skipped together
    /// with the rows nested under it.
    /// </summary>
    public static void ResolveTreeDependencies(IEnumerable<T> rows, IDependencyResolutionService dependencyResolutionService)
    {
        var parents = new Stack<(int Hierarchy, ResolvedDependencyV2 Dependency)>();
        foreach (var row in rows)
        {
            while (parents.Count > 0 && parents.Peek().Hierarchy >= row.Hierarchy)
            {
                parents.Pop();
            }

            ResolvedDependencyV2 dependency = null;
            if (!row.ShouldBeIgnored && row.Hierarchy == 0)
            {
                dependency = row.ToResolvedDependencyV2(true);
                dependencyResolutionService.AddDirectDependency(dependency);
            }
            else if (!row.ShouldBeIgnored && parents.Count > 0 && parents.Peek().Dependency != null)
            {
                dependency = row.ToResolvedDependencyV2(false);
                dependencyResolutionService.AddChildDependency(parents.Peek().Dependency, dependency);
            }

            parents.Push((row.Hierarchy, dependency));
        }
    }
}
