using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.FeatureFlags;

/// <summary>
/// Reads the feature flags from the environment once and hands out the same instance.
/// </summary>
public class FeatureFlagsProvider : IFeatureFlagsProvider
{
    private readonly Lazy<IFeatureFlags> _featureFlags = new(ConfigurationProvider.LoadFromEnvironmentVariables<IFeatureFlags>);

    public IFeatureFlags GetFeatureFlags() => _featureFlags.Value;
}
