using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Gradle.Translation
{
    /// <summary>
    /// One dependency row of Gradle's `dependencies` report.
    /// </summary>
    public interface IGradleTextTreeRow : ITextTreeRow
    {
    }
}
