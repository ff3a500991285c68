namespace Peldera.SourceResolver.Gradle.Models
{
    /// <summary>
    /// A subproject of the build: its Gradle project name and its build file, relative to the project root.
    /// </summary>
    public class GradleModule
    {
        public string Name { get; set; }
        public string ManifestFile { get; set; }
    }
}
