/*
 * Whether plain Gradle and the project's wrapper were each found usable.
 */
namespace Peldera.SourceResolver.Gradle.Models
{
    public record GradleInstallationStatus(bool GradleInstalled, bool GradleWrapperInstalled);
}
