/*
 * Tests the dependency tree that TextTreeDependencyResolver builds from indented text rows into
 * DependencyResolutionService, and what the service's reset keeps. A stub row type feeds fixed
 * rows. Tree flattens each result into a map from name:version to whether the node is direct and
 * its comma-joined children, in order. The second test checks what ResetDependencyResolution
 * clears and what it keeps between results.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.Tests.SourceResolver;

public class TextTreeDependencyResolverTests
{
    /// <summary>
    /// Every row maps to group g and version 1, so the dependency keys differ only by name.
    /// </summary>
    private sealed class Row(int hierarchy, string name, bool ignored = false) : ITextTreeRow
    {
        public bool ShouldBeIgnored { get; set; } = ignored;
        public int Hierarchy { get; set; } = hierarchy;
        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
            new() { GroupId = "g", Name = name, Version = "1", IsDirect = isDirect };
    }

    /// <summary>
    /// Rows at depth 0 are direct dependencies. The ignored "project" row takes its child
    /// "under-ignored" out with it. The names c and b each appear twice.
    /// </summary>
    private static readonly Row[] Rows =
    [
        new(0, "a"), new(1, "b"), new(2, "c"), new(1, "d"),
        new(0, "project", ignored: true), new(1, "under-ignored"),
        new(0, "c"), new(0, "e"), new(1, "b"),
    ];

    /// <summary>
    /// Children hold keys into result.Dependencies, so each child is looked up to get its name.
    /// ToDictionary throws on a duplicate key, which means the map also proves that repeated rows
    /// were merged into one node.
    /// </summary>
    internal static Dictionary<string, (bool Direct, string Children)> Tree(DependencyResolutionResult result) =>
        result.Dependencies.Values.ToDictionary(Key, n => (n.Dependency.IsDirect, string.Join(",", n.Children.Select(c => Key(result.Dependencies[c])))));

    private static string Key(DependencyNode node) => $"{node.Dependency.Name}:{node.Dependency.Version}";

    [Fact]
    public void Rows_become_direct_and_child_dependencies_with_repeats_merged_and_ignored_subtrees_dropped()
    {
        var service = new DependencyResolutionService(new DependencyNodeManager());
        service.ResetDependencyResolution();
        service.SetPackageManagerFile("build.gradle");
        TextTreeDependencyResolver<Row>.ResolveTreeDependencies(Rows, service);

        var tree = Tree(service.EndDependencyResolution());

        Assert.Equal(["a:1", "b:1", "c:1", "d:1", "e:1"], tree.Keys.Order());
        Assert.Equal((true, "b:1,d:1"), tree["a:1"]);
        Assert.Equal((false, "c:1"), tree["b:1"]);
        // c occurs once under b and once at the root. The single merged node counts as direct
        // because of its root row.
        Assert.Equal((true, ""), tree["c:1"]);
        Assert.Equal((false, ""), tree["d:1"]);
        // The second b under e adds no node and no children. It only links e to the existing b.
        Assert.Equal((true, "b:1"), tree["e:1"]);
    }

    [Fact]
    public void Reset_starts_the_next_result_empty_and_leaves_the_ended_one()
    {
        var service = new DependencyResolutionService(new DependencyNodeManager());
        service.SetPackageManagerFile("build.gradle");
        service.SetDependencyResolverStatus(DependencyResolverStatus.Success);
        service.SetMessage("done");
        TextTreeDependencyResolver<Row>.ResolveTreeDependencies(Rows, service);
        var first = service.EndDependencyResolution();

        // The reset clears the dependencies and the message. The status stays Success, as the
        // assertions below show.
        service.ResetDependencyResolution();
        service.SetPackageManagerFile("lib/build.gradle");
        var next = service.EndDependencyResolution();

        Assert.Empty(next.Dependencies);
        Assert.Null(next.Message);
        Assert.Equal((DependencyResolverStatus.Success, "lib/build.gradle"), (next.DependencyResolverStatus, next.PackageManagerFile));
        // The first result still holds its five nodes after the reset, so ending a resolution
        // hands out a result that is not reused.
        Assert.Equal(5, first.Dependencies.Count);
    }
}
