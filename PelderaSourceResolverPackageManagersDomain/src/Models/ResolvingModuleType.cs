namespace Peldera.SourceResolver.PackageManagersDomain.Models;

/// <summary>
/// The package manager whose manifest a result was resolved from.
/// </summary>
public enum ResolvingModuleType
{
    Gradle
}
