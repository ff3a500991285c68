using MediatR;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.PackageManagersDomain.CrossPMCommunication;

/// <summary>
/// Asks the Maven resolver for the dependencies of the pom.xml in the working directory, on behalf
/// of another package manager's resolver.
/// </summary>
public class NativeMavenApiRequest : IRequest<IEnumerable<DependencyResolutionResult>>
{
    public NativeMavenApiRequest(string workingDirectory, ResolvingModuleType resolvingModuleType)
    {
        WorkingDirectory = workingDirectory;
        ResolvingModuleType = resolvingModuleType;
    }

    public string WorkingDirectory { get; }
    public ResolvingModuleType ResolvingModuleType { get; }
}
