using Peldera.SourceResolver.Gradle.Models;

namespace Peldera.SourceResolver.Gradle.Fallback
{
    public interface IGradleFallbackService
    {
        /// <summary>
        /// Whether the build file in the working directory applies an Android plugin.
        /// </summary>
        Task<bool> IsAndroidProject(string workingDirectory);

        /// <summary>
        /// Rewrites the root's and each module's build file to a plain Java build that keeps their
        /// repositories and dependencies blocks, and drops the Gradle settings of gradle.properties.
        /// </summary>
        Task GenerateFallbackProject(string projectDirectory, string workingDirectory, IEnumerable<GradleModule> modules);

        /// <summary>
        /// Writes a pom.xml beside the root's and each module's build file, listing the dependencies it declares.
        /// </summary>
        Task GenerateFallbackMaven(string projectDirectory, string workingDirectory, IEnumerable<GradleModule> modules);
    }
}
