/*
 * A package met during a scan, with its name, its version and its direct and dev flags.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

public class ResolvedDependency
{
    public string Name { get; set; }
    public string Version { get; set; }
    public bool IsDirect { get; set; }
    public bool IsDev { get; set; }
}
