namespace Peldera.SourceResolver.PackageManagersDomain.Models;

/// <summary>
/// Base of the options each resolver takes; a resolver checks for its own type.
/// </summary>
public abstract class ResolveOptions
{
}
