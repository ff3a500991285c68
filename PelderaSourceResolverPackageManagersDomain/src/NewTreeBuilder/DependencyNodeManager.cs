using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    /// <summary>
    /// Keeps one node per equivalent dependency, so a dependency met twice is one node with every
    /// parent pointing at it.
    /// </summary>
    public class DependencyNodeManager : IDependencyNodeManager
    {
        private readonly Dictionary<Guid, DependencyNode> _nodes = new();

        public void CleanData() => _nodes.Clear();

        /// <summary>
        /// Returns the id of the stored equivalent if there is one (marking it direct when the new
        /// one is), else stores the dependency as a new node.
        /// </summary>
        public Guid AddNode(ResolvedDependencyV2 dependency)
        {
            var existing = _nodes.FirstOrDefault(node => node.Value.Dependency.IsEquivalentTo(dependency));
            if (existing.Value != null)
            {
                existing.Value.Dependency.IsDirect |= dependency.IsDirect;
                return existing.Key;
            }

            var id = Guid.NewGuid();
            _nodes[id] = new DependencyNode { Dependency = dependency };
            return id;
        }

        public void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency)
        {
            var children = _nodes[AddNode(parentDependency)].Children;
            var childId = AddNode(childDependency);
            if (!children.Contains(childId))
            {
                children.Add(childId);
            }
        }

        public bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency) =>
            _nodes.Values.Any(node => node.Dependency.IsEquivalentTo(dependency));

        public bool ContainsDependency(string packageName, bool isDirect, bool isDev) =>
            _nodes.Values.Any(node => node.Dependency.Name == packageName && node.Dependency.IsDirect == isDirect && node.Dependency.IsDev == isDev);

        public bool ContainsAnyDirectDependency() => _nodes.Values.Any(node => node.Dependency.IsDirect);

        public bool ContainsAnyDependency() => _nodes.Count > 0;

        public IDictionary<Guid, DependencyNode> GetClonedDependencies() => _nodes.ToDictionary(node => node.Key, node => node.Value.Clone());

        public void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency)
        {
            foreach (var node in _nodes.Values.Where(node => isDirectDependency(node.Dependency)))
            {
                node.Dependency.IsDirect = true;
            }
        }
    }
}
