using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Gradle.Translation;

namespace Peldera.SourceResolver.Gradle.Services
{
    public interface IGradleService
    {
        /// <summary>
        /// Whether a global `gradle` runs, and whether the wrapper script exists when it is asked for.
        /// </summary>
        Task<GradleInstallationStatus> IsInstalled(string workingDirectory, bool useGradleWrapper, IDictionary<string, string> executionEnvironment);

        /// <summary>
        /// The root project's report rows; partial when the report marks unresolved dependencies.
        /// Throws PackageManagerException when the run fails.
        /// </summary>
        Task<(IEnumerable<IGradleTextTreeRow> Dependencies, bool IsPartialResult)> ResolveDependencies(string workingDirectory, IDictionary<string, string> executionEnvironment, bool useGradleWrapper);

        Task<(IEnumerable<IGradleTextTreeRow> Dependencies, bool IsPartialResult)> ResolveModuleDependencies(string workingDirectory, string moduleName, IDictionary<string, string> executionEnvironment, bool useGradleWrapper);
    }
}
