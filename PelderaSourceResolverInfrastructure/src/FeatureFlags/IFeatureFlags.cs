using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.FeatureFlags;

public interface IFeatureFlags
{
    /// <summary>
    /// Resolvers that can hand a generated Maven project to the Maven resolver do so.
    /// </summary>
    [ConfigurationOptions(DefaultValue = false)]
    bool MavenTemplateEnabled { get; set; }
}
