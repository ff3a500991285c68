using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle.Models
{
    public class GradleResolveOptions : ResolveOptions
    {
        public bool UseGradleWrapper { get; set; }

        /// <summary>
        /// Environment variables set for the Gradle run; a PATH here is also where `gradle` is looked up.
        /// </summary>
        public IDictionary<string, string> ExecutionEnvironment { get; set; }

        /// <summary>
        /// The root build file, relative to the project root; the root's result is reported against it.
        /// </summary>
        public string MainGradle { get; set; }

        public IEnumerable<GradleModule> Modules { get; set; } = new List<GradleModule>();
    }
}
