/*
 * Builds one manifest's DependencyResolutionResult: the setters fill in its metadata, dependencies
 * go to the node manager, and EndDependencyResolution attaches a cloned tree. The service and the
 * manager keep state across calls, so ResetDependencyResolution must run between manifests or the
 * previous manifest's nodes carry over.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    public class DependencyResolutionService : IDependencyResolutionService
    {
        private readonly IDependencyNodeManager _dependencyNodeManager;
        private DependencyResolutionResult _result = new();

        public DependencyResolutionService(IDependencyNodeManager dependencyNodeManager)
        {
            _dependencyNodeManager = dependencyNodeManager;
        }

        public void ResetDependencyResolution()
        {
            _dependencyNodeManager.CleanData();
            // Starts a fresh object, so a result returned earlier is not changed by later setters.
            _result = new DependencyResolutionResult();
        }

        public void SetPackageManagerFile(string packageManagerFile) => _result.PackageManagerFile = packageManagerFile;

        public void SetResolvingModuleType(ResolvingModuleType resolvingModuleType) => _result.ResolvingModuleType = resolvingModuleType;

        public void SetDependencyResolverStatus(DependencyResolverStatus status) => _result.DependencyResolverStatus = status;

        public void SetMessage(string message) => _result.Message = message;

        public void AddDirectDependency(ResolvedDependencyV2 dependency)
        {
            // Changes the caller's object itself; when an equivalent node already exists, that
            // stored node is marked direct instead.
            dependency.IsDirect = true;
            _dependencyNodeManager.AddNode(dependency);
        }

        public void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency) =>
            _dependencyNodeManager.AddChildDependency(parentDependency, childDependency);

        public DependencyResolutionResult EndDependencyResolution()
        {
            // Cloned, so later additions to the manager leave this tree unchanged.
            _result.Dependencies = _dependencyNodeManager.GetClonedDependencies();
            return _result;
        }
    }
}
