using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Gradle.Translation
{
    public class GradleTextTreeRow : IGradleTextTreeRow
    {
        public bool ShouldBeIgnored { get; set; }
        public int Hierarchy { get; set; }
        public string GroupId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The version Gradle resolved: the one after `->` when it settled a conflict.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Gradle marked the dependency FAILED: it could not be resolved.
        /// </summary>
        public bool IsFailed { get; set; }

        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
            new ResolvedDependencyV2 { GroupId = GroupId, Name = Name, Version = Version, IsDirect = isDirect };
    }
}
