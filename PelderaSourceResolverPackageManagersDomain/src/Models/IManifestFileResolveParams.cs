/*
 * Resolve parameters expose only the manifest file's path, held as a relative string.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models;

public interface IManifestFileResolveParams
{
    string ManifestFileRelativePath { get; }
}
