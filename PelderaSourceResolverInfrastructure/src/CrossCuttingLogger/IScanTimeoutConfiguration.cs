using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.CrossCuttingLogger;

public interface IScanTimeoutConfiguration
{
    /// <summary>
    /// Seconds a scan may run before it is cancelled; 0 for no limit.
    /// </summary>
    [ConfigurationOptions(DefaultValue = 0)]
    int ScanTimeoutInSeconds { get; }
}
