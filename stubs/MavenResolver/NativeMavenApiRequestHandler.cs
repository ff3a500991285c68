// Stand-in for the product's Maven resolver, which answers NativeMavenApiRequest: it reads the
// dependencies declared in the pom.xml of the request's working directory into one result (direct
// dependencies only, test scope as dev; no repository access, no transitive resolution).
using System.Xml.Linq;
using MediatR;
using Peldera.SourceResolver.PackageManagersDomain.CrossPMCommunication;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace MavenResolver;

public class NativeMavenApiRequestHandler : IRequestHandler<NativeMavenApiRequest, IEnumerable<DependencyResolutionResult>>
{
    public async Task<IEnumerable<DependencyResolutionResult>> Handle(NativeMavenApiRequest request, CancellationToken cancellationToken)
    {
        await using var pomFile = File.OpenRead(Path.Combine(request.WorkingDirectory, "pom.xml"));
        var pom = await XDocument.LoadAsync(pomFile, LoadOptions.None, cancellationToken);
        var service = new DependencyResolutionService(new DependencyNodeManager());
        service.SetPackageManagerFile("pom.xml");
        service.SetResolvingModuleType(request.ResolvingModuleType);

        var dependencies = pom.Descendants().Where(e => e.Name.LocalName == "dependency").ToList();
        foreach (var dependency in dependencies)
        {
            string Value(string name) => dependency.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            service.AddDirectDependency(new ResolvedDependencyV2
            {
                GroupId = Value("groupId"), Name = Value("artifactId"), Version = Value("version"), IsDev = Value("scope") == "test"
            });
        }

        service.SetDependencyResolverStatus(dependencies.Count > 0 ? DependencyResolverStatus.Success : DependencyResolverStatus.NoDependenciesFound);
        return new[] { service.EndDependencyResolution() };
    }
}
