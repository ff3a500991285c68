/*
 * Exposes, as one ScanFilePattern value, the file patterns that a resolution configuration
 * supports.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

public interface IResolutionConfiguration
{
    ScanFilePattern SupportedFilePatterns { get; }
}
