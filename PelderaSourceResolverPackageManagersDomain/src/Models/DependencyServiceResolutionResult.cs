namespace Peldera.SourceResolver.PackageManagersDomain.Models;

/// <summary>
/// The rows a package manager's service read for one manifest file.
/// </summary>
public class DependencyServiceResolutionResult<T> : IManifestFileResolveParams
{
    public IEnumerable<T> Dependencies { get; set; }
    public bool IsPartialResult { get; set; }
    public string ManifestFileRelativePath { get; set; }

    public void Deconstruct(out IEnumerable<T> dependencies, out bool isPartialResult, out string manifestFileRelativePath)
    {
        dependencies = Dependencies;
        isPartialResult = IsPartialResult;
        manifestFileRelativePath = ManifestFileRelativePath;
    }
}
