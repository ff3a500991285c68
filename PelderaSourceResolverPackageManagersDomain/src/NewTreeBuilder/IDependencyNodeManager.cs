/*
 * Contract for a Guid-keyed store of dependency nodes: dependencies are added, linked from parent
 * to child, checked for presence, and returned as a cloned dictionary.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    public interface IDependencyNodeManager
    {
        void CleanData();
        Guid AddNode(ResolvedDependencyV2 dependency);
        void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency);
        bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency);
        bool ContainsDependency(string packageName, bool isDirect, bool isDev);
        bool ContainsAnyDirectDependency();
        bool ContainsAnyDependency();
        IDictionary<Guid, DependencyNode> GetClonedDependencies();
        /// <summary>
        /// The predicate takes ResolvedDependency, not the ResolvedDependencyV2 that the other
        /// members use.
        /// </summary>
        void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency);
    }
}
