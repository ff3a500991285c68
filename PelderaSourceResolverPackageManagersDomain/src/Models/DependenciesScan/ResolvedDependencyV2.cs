namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

/// <summary>
/// A resolved dependency that also carries its group (Maven groupId and the like).
/// </summary>
public class ResolvedDependencyV2 : ResolvedDependency
{
    public string GroupId { get; set; }

    /// <summary>
    /// Same package at the same version, wherever it was met in the tree.
    /// </summary>
    public bool IsEquivalentTo(ResolvedDependencyV2 other) =>
        GroupId == other.GroupId && Name == other.Name && Version == other.Version;

    public ResolvedDependencyV2 Clone() => (ResolvedDependencyV2)MemberwiseClone();

    public override string ToString() => $"{GroupId}:{Name}:{Version}";
}
