/*
 * Contract for populating a supplied dependency resolution service with Bower dependencies, given
 * a working directory and config path.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Bower.DependencyResolution;

public interface IBowerDependencyHandler
{
    Task PopulateDependencies(IDependencyResolutionService dependencyResolutionService, string workingDirectory, string configFilePath);
}
