/*
 * Hands out the set of feature flags for callers to consult.
 */
namespace Peldera.SourceResolver.Infrastructure.FeatureFlags;

public interface IFeatureFlagsProvider
{
    IFeatureFlags GetFeatureFlags();
}
