using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    /// <summary>
    /// Collects one manifest's dependency tree and settings into a result; stateful, so reset it
    /// before each manifest.
    /// </summary>
    public interface IDependencyResolutionService
    {
        /// <summary>
        /// Starts a new, empty result.
        /// </summary>
        void ResetDependencyResolution();
        void SetPackageManagerFile(string packageManagerFile);
        void SetResolvingModuleType(ResolvingModuleType resolvingModuleType);
        void SetDependencyResolverStatus(DependencyResolverStatus status);
        void SetMessage(string message);
        void AddDirectDependency(ResolvedDependencyV2 dependency);
        void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency);
        /// <summary>
        /// The result so far, with a copy of the tree.
        /// </summary>
        DependencyResolutionResult EndDependencyResolution();
    }
}
