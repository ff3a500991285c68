/*
 * A text tree row carries a Hierarchy level and an ignore flag, and converts to
 * ResolvedDependencyV2, with the caller deciding whether it is direct.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

public interface ITextTreeRow
{
    bool ShouldBeIgnored { get; set; }
	int Hierarchy { get; set; }
	ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect);
}
